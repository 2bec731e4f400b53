/*
 * On Awake, replaces the attached Text with its translation, or keeps it.
 */
using UnityEngine;
using UnityEngine.UI;

public class LocalizationText : MonoBehaviour
{
	public TextID textId;

	private void Awake()
	{
		var text = GetComponent<Text>();
		text.text = JsonController.GetText(textId, text.text);
    }
}
