/*
 * Returns translated strings from a language JSON file in Resources, with the parsed container
 * cached in a static field. Each GetText call reads the language codes from PlayerPrefs, writing
 * EN on first run. It falls back to the caller's text when no translation is found.
 */
using System;
using System.IO;
using UnityEngine;

public class JsonController
{
	private static TextContainer textContainer;
	
	private const string defaultLang = "EN";

	private static string currentLang;
	private static string priorLang;
	
	#region translations
	public static string GetText(TextID textId, string currentText)
	{
		if (!PlayerPrefs.HasKey("actual_lang"))
		{
			PlayerPrefs.SetString("actual_lang", defaultLang);
			PlayerPrefs.SetString("prior_lang", defaultLang);
			PlayerPrefs.Save();
			
			currentLang = defaultLang;
			priorLang = defaultLang;
		}
		else
		{
			currentLang = PlayerPrefs.GetString("actual_lang");
			priorLang = PlayerPrefs.GetString("prior_lang");
		}
		
		string text = string.Empty;
		
		// The two keys stay different after a switch until the same language is chosen again, so
		// each call in that period parses the file again.
		if (priorLang != currentLang)
		{
			textContainer = null;
		}
		
		if (textContainer == null)
		{
			GetLanguage();
		}

        // The container stays null when the file was not found.
        if (textContainer != null)
        {
            text = textContainer.GetText(textId.ToString());
        }
        
        // An id that is missing or has an empty value keeps the caller's original text.
        if (String.IsNullOrEmpty(text))
        {
			text = currentText;
		}

        return text;
    }
	#endregion
	
	private static void GetLanguage()
	{
        switch (currentLang)
        {
            case "EN":
                LoadJsonFile("english");
                break;
            case "CH":
                LoadJsonFile("chinese");
                break;
            case "ES":
                LoadJsonFile("spanish");
                break;
            // Unknown codes fall back to English.
            default:
                LoadJsonFile("english");
                break;
        }
    }
	
	private static void LoadJsonFile(string name)
	{
		var jsonFile = Resources.Load<TextAsset>(name);
		
		if (jsonFile != null)
		{
			textContainer = JsonUtility.FromJson<TextContainer>(jsonFile.text);
		}
		else
		{
			Debug.LogWarning("File " + name + " not found");
		}
    }
}
