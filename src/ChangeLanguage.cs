/*
 * Keeps one persistent instance that switches the UI language by saving the old and new language
 * codes in PlayerPrefs and reloading the main scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class ChangeLanguage : MonoBehaviour
{
    private static ChangeLanguage _instance;
    public static ChangeLanguage instance
    {
        get { return _instance; }
    }

    private static string currentLang;

    private void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(this.gameObject);
        }
        else
        {
            // Destroy(this) removes only this duplicate component; its GameObject stays.
            Destroy(this);
        }
    }
    
    public void ChangeSelectedLanguage(string language)
    {
        currentLang = PlayerPrefs.GetString("actual_lang");
        
        // A prior_lang that differs from actual_lang makes JsonController discard its cached
        // translations.
        PlayerPrefs.SetString("prior_lang", currentLang);
        PlayerPrefs.SetString("actual_lang", language);
        PlayerPrefs.Save();
        
        SceneManager.LoadScene("MainScene");
        CommManager.currentState = CommManager.States.WaitingForHWAlive;
    }

}
