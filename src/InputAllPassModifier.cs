/*
 * An input-channel modifier that adds no members and inherits all its behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

public class InputAllPassModifier : InputChannelModifier
{

}
