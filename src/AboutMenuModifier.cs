/*
 * Fills an about panel with app, build and firmware version text read from the shared Persister,
 * and shows or hides it. Awake keeps one instance alive across scene loads. Show turns on
 * ContainerBox and then writes each Text field from Persister, and closeWindow only turns the box
 * off again.
 */
using UnityEngine;
using UnityEngine.UI;

public class AboutMenuModifier : MonoBehaviour {

    private static AboutMenuModifier _instance;
    public static AboutMenuModifier instance
    {
        get
        {
            return _instance;
        }
    }

    public Text textVersion;
    public Text textBuildDate;
    public Text textFirmwareVersion;
    public Text textBT24FirmwareVersion;
    public RectTransform   BetaReleasePanel;

    public GameObject ContainerBox;

    void Awake()
    {
        // The first instance to wake becomes the singleton and survives scene loads.
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            // Removes only this component from a later duplicate; its GameObject stays.
            Destroy(this);
        }
    }

    public void Show()
    {        
        ContainerBox.SetActive(true);

        // With no Persister the box still opens, but every text keeps whatever it held before.
        if (Persister.instance != null)
        {
            if (Persister.instance.hardwareFirmwareVersion != "")
            {
                // Substring drops the firmware string's first character, so version 3.0 with
                // firmware V105 reads "Bundle version: 3.0.105".
                textVersion.text = ("Bundle version: " + Persister.instance.version + "." + Persister.instance.hardwareFirmwareVersion.Substring(1, Persister.instance.hardwareFirmwareVersion.Length - 1));
            }
            else
            {
                textVersion.text = ("Bundle version: " + Persister.instance.version + " " + JsonController.GetText(TextID.HW_connection_status_label, "(No DSP connected)"));
            }

            textBuildDate.text = ("App build: " + BuildDate.ToString() + Persister.instance.buildDateCommitFromPyScript);

            // The beta notice is shown exactly when EnableAWSFeatures is off.
            if (Persister.instance.EnableAWSFeatures)
            {
                BetaReleasePanel.gameObject.SetActive(false);
            }
            else
            {
                BetaReleasePanel.gameObject.SetActive(true);
            }

            if (Persister.instance.hardwareFirmwareVersion != "")
            {
                textFirmwareVersion.text = ("DSP firmware version: " + Persister.instance.hardwareFirmwareVersion+ " " + Persister.instance.firmwareCommitFromFile);
            }
            else
            {
                textFirmwareVersion.text = "DSP firmware version: N/A";
            }
                        
            // The AC-BT24 version appears only when a version string exists and the device is
            // reported connected; otherwise the label shows N/A.
            if (Persister.instance.BC127FWVersion != "" && Persister.instance.isBC127Connected == true)
            {
                textBT24FirmwareVersion.text = ("AC-BT24 firmware version: " + Persister.instance.BC127FWVersion);
            }
            else
            {
                textBT24FirmwareVersion.text = "AC-BT24 firmware version: N/A";
            }
        }       
        
    }

    public void closeWindow()
    {
        ContainerBox.SetActive(false);
    }
   
}
