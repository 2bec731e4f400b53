using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The first scene's only script: reads the device list, gives every device its defaults, selects
/// the first product, then opens MainScene. JSONReader and Persister are kept across the load.
/// </summary>
public class AppLoader : MonoBehaviour
{
    void Start()
    {
        JSONReader.instance.Initialize();
        JSONReader.instance.InitializeAllDevices();
        HeaderPanel.ChangeProduct(0, true);

        SceneManager.LoadScene("MainScene");
    }
}
