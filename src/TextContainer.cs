/*
 * Holds the translations parsed by JsonUtility and finds a value by linear search on id.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class TextContainer
{
	public List<Translation> translations;

	public string GetText(string textoId)
	{
		for (int i = 0; i < translations.Count; i++)
		{
			if (translations[i].id == textoId)
			{
				return translations[i].value;
			}
		}
		// An unknown id gives an empty string, which callers treat as missing.
		return string.Empty;
	}
	
}

[System.Serializable]
public class Translation
{
	public string id;
	public string value;
}
