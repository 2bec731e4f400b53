/*
 * Collects a bug report through four input fields and, on submit, writes them to a text file under
 * the app's destination folder before calling the upload routine. Awake keeps one instance that
 * persists across scene loads. Start hooks up the submit and cancel buttons, and both hide the
 * container when done. Tab and Shift+Tab cycle focus through the fields using an index, and the
 * per-field select callbacks keep that index in step with mouse clicks.
 */
using UnityEngine;
using UnityEngine.UI;

public class LogReportForm : MonoBehaviour
{
    private static LogReportForm _instance;
    public static LogReportForm instance { get { return _instance; } }

    //Fields of the form
    public InputField FirstName;
    public InputField LastName;
    public InputField EMail;
    public InputField Detail;

    //Buttos of the form
    public Button SubmitBtn;
    public Button CancelBtn;
    public GameObject ContainerBox;

    //variable to handle the tab press
    private int inputSelected;

    private void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            // On a duplicate, only this component is destroyed; its GameObject stays in the scene.
            Destroy(this);
        }
    }

    #region BOX METHODS
    // Start is called before the first frame update
    void Start()
    {
        SubmitBtn.onClick.AddListener(() =>
        {
            try
            {
                // The file is written before the upload so that it is among the files sent. Any
                // exception from either step is caught and only logged, and the box still closes
                // afterwards.
                createBugReportFormFile();
                CommManager.UploadFilesToAWS();
            }
            catch
            {
                Debug.Log("Error when creating Bug Report form File or when uploading files to AWS!");
            }

            ContainerBox.SetActive(false);
        });

        CancelBtn.onClick.AddListener(() =>
        {
            ContainerBox.SetActive(false);
        });
    }

    public void Show()
    {
        ContainerBox.SetActive(true);

        //set focus in the first input
        FirstName.Select();
    }
    #endregion

    #region INPUT CALLBACK METHODS
    // Update is called once per frame
    public void Update()
    {
        // Shift+Tab is tested first because the plain Tab branch would also match it. Going back
        // from index 0 wraps to 3, and going forward from 3 wraps to 0.
        if(Input.GetKeyDown(KeyCode.Tab) && Input.GetKey(KeyCode.LeftShift))
        {
            inputSelected = inputSelected-1;
            if (inputSelected < 0) { inputSelected = 3; }
            selectInputField();
        }
        else if (Input.GetKeyDown(KeyCode.Tab))
        {
            inputSelected = inputSelected + 1;
            if (inputSelected > 3) { inputSelected = 0; }
            selectInputField();
        }
        
    }

    /// <summary>
    /// Maps the index to a field: 0 is first name, 1 last name, 2 email and 3 details. Any other
    /// value falls back to the first name.
    /// </summary>
    private void selectInputField()
    {
        switch (inputSelected)
        {
            case 0:
                FirstName.Select();
                break;
            case 1:
                LastName.Select();
                break;
            case 2:
                EMail.Select();
                break;
            case 3:
                Detail.Select();
                break;
            default:
                FirstName.Select();
                break;
        }
    }

    //Callback methods
    public void FirstNameOnSelect() { inputSelected = 0; }
    /// <summary>
    /// These callbacks set the index to the field that was focused some other way, so the next Tab
    /// continues from that field.
    /// </summary>
    public void LastNameOnSelect() { inputSelected = 1; }
    public void EMailNameOnSelect() { inputSelected = 2; }
    public void DetailNameOnSelect() { inputSelected = 3; }
    #endregion

    #region CREATE FILE
    private void createBugReportFormFile()
    {
        Debug.Log("Creating Bug Report form File...");
        string path = Persister.instance.appDestinationFolder + "/DMSmartLogs";
        System.IO.Directory.CreateDirectory(path);
        // Any earlier report is deleted because the form below is appended line by line, and old
        // text would otherwise come before the new form.
        if (System.IO.Directory.GetFiles(path, "bugReportForm.txt").Length == 1) //if the file already exists remove the existed one and create a new
        {
            System.IO.File.Delete(path + "/bugReportForm.txt");
        }
        string pathFile = path + "/bugReportForm.txt";
        System.IO.File.AppendAllText(pathFile, "DM Smart DSP - Bug Report Form\n");
        System.IO.File.AppendAllText(pathFile, "------------------------------------\n");
        System.IO.File.AppendAllText(pathFile, "First name: " + FirstName.text + "\n");
        System.IO.File.AppendAllText(pathFile, "Last name:  " + LastName.text + "\n");
        System.IO.File.AppendAllText(pathFile, "Email:      " + EMail.text + "\n");
        System.IO.File.AppendAllText(pathFile, "\n");
        System.IO.File.AppendAllText(pathFile, "Details:\n");
        // The details text is written last, with no trailing newline.
        System.IO.File.AppendAllText(pathFile, Detail.text);
    }
    #endregion
}
