/*
 * Derives the build timestamp from the assembly version and, on Start, writes it to the attached
 * Text using the chosen format.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
public class BuildDate : MonoBehaviour
{
    [Tooltip("Date/time format.")]
    public string format = "g";
    
    void Start()
    {
        GetComponent<Text>().text = BuildDate.ToString(format);
    }

    public static Version Version()
    {
        return Assembly.GetExecutingAssembly().GetName().Version;
    }

    public static System.DateTime Date()
    {
        Version version = Version();
        System.DateTime epoch = new System.DateTime(2000, 1, 1, 0, 0, 0);
        // Build counts days and Revision counts two-second steps from the epoch: Build 100 with
        // Revision 1800 adds 100 days and 3600 seconds, which is one hour.
        TimeSpan span = new TimeSpan(version.Build, 0, 0, version.Revision * 2);
        return epoch.Add(span);
    }

    public static string ToString(string format = null)
    {
        return Date().ToString(format);
    }
}
