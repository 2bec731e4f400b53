using UnityEngine;

public class LogReportManager : MonoBehaviour
{
    public static LogReportManager instance
    {
        get { return _instance; }
    }
	
	static LogReportManager _instance = null;
	static bool saveConsoleLogs = true;	
	string myLog = "*begin log";
	string filename = "";
	private int kChars = 700;

	private int currentSession;

	private bool doShow = false; // I am setting it to false to have it off by default

	void Awake()
	{
		if (_instance == null)
		{
			_instance = this;
			DontDestroyOnLoad(this.gameObject);
		}
		else
		{
			Destroy(this);
		}
	}

	void Update()
	{
		if (saveConsoleLogs && Persister.instance != null && filename == "" && Persister.instance.appDestinationFolder != "")
		{
			if (!PlayerPrefs.HasKey("latest_debug_session"))
			{
				currentSession = 1;
				PlayerPrefs.SetInt("latest_debug_session", currentSession);
				PlayerPrefs.Save();
			}
			else
			{
				currentSession = PlayerPrefs.GetInt("latest_debug_session") + 1;
			}
			
			if (currentSession > 20)
			{
				currentSession = 1;
			}
		
			PlayerPrefs.SetInt("latest_debug_session", currentSession);
			PlayerPrefs.Save();

			string folderLoc = Persister.instance.appDestinationFolder + "/DMSmartLogs";
			string folderRes = Persister.instance.appDestinationFolder + "/DMSmartLogs-RES";
			
			System.IO.Directory.CreateDirectory(folderLoc);
			System.IO.Directory.CreateDirectory(folderRes);
			
			if (System.IO.Directory.GetFiles(folderLoc, "logSession-" + currentSession.ToString() + ".txt").Length == 1)
				{
					System.IO.File.Delete(folderLoc + "/logSession-" + currentSession.ToString() + ".txt");
				}
			
			filename = folderLoc + "/logSession-" + currentSession.ToString() + ".txt";

#if UNITY_STANDALONE_WIN
			string st = " (Windows)";
#elif UNITY_STANDALONE_OSX
			string st = " (macOS)";
#else
			string st = "NONE";
#endif
			
			System.IO.File.AppendAllText(filename, "DM Smart DSP - Environment variables\n");
			System.IO.File.AppendAllText(filename, "------------------------------------\n");
			System.IO.File.AppendAllText(filename, "Date/Time = " + System.DateTime.Now.ToString() + "\n");
			System.IO.File.AppendAllText(filename, "OSVersion=" + System.Environment.OSVersion.ToString() + st + "\n");
			System.IO.File.AppendAllText(filename, "UserName=" + System.Environment.UserName + "\n");
			System.IO.File.AppendAllText(filename, "UserDomainName=" + System.Environment.UserDomainName + "\n");
			System.IO.File.AppendAllText(filename, "\n");
			System.IO.File.AppendAllText(filename, "ProcessorType=" + SystemInfo.processorType + "\n");
			if (System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(SystemInfo.processorType,"ARM",System.Globalization.CompareOptions.IgnoreCase) >= 0 )
			{
				if (System.Environment.Is64BitProcess == true)
				{
					System.IO.File.AppendAllText(filename, "ProcessorArquitecture=ARM64\n");
				}
				else
				{
					System.IO.File.AppendAllText(filename, "ProcessorArquitecture=ARM\n");
				}
			}
			else
			{
				if (System.Environment.Is64BitProcess == true)
				{
					System.IO.File.AppendAllText(filename, "ProcessorArquitecture=x86_64\n");
				}
				else
				{
					System.IO.File.AppendAllText(filename, "ProcessorArquitecture=x86\n");
				}	
			}
			System.IO.File.AppendAllText(filename, "ProcessorCount=" + System.Environment.ProcessorCount.ToString() + "\n");
			System.IO.File.AppendAllText(filename, "\n");
			System.IO.File.AppendAllText(filename, "----------------------------\n");
			System.IO.File.AppendAllText(filename, "DM Smart DSP - Debug logging\n");
			System.IO.File.AppendAllText(filename, "----------------------------\n");
			System.IO.File.AppendAllText(filename, "\n");
			System.IO.File.AppendAllText(filename, "Version=" + Persister.instance.version +  "\n");
			System.IO.File.AppendAllText(filename, "APP Build date=" + BuildDate.ToString(null) + Persister.instance.buildDateCommitFromPyScript + "\n");
			System.IO.File.AppendAllText(filename, "DM Model=" + Persister.instance.currentDevice.name + "\n");
			System.IO.File.AppendAllText(filename, "\n");

		}
	}
	      
    public void enableSaveConsoleLog(bool _enabled)
    {      
        saveConsoleLogs = _enabled;
    }
	
    void OnEnable()
    {      
		Application.logMessageReceived += Log;
    }

    void OnDisable()
    {
		Application.logMessageReceived -= Log;
	}

    public void Log(string logString, string stackTrace, LogType type)
    {
		if (Persister.instance != null && filename != "")
		{                
			if(doShow)
			{
				myLog = myLog + "\n" + logString;
				if (myLog.Length > kChars) {
					myLog = myLog.Substring(myLog.Length - kChars);
				}
			}
			if(saveConsoleLogs)
			{
        		try{
					System.IO.File.AppendAllText(filename, logString + "\n");
				}
				catch{
					// The failure is logged without another append, which would fail and log again.
					saveConsoleLogs = false;
					Debug.Log("Error excecuting System.IO.File.AppendAllText");
					saveConsoleLogs = true;
				}
			}
		}
    }

    void OnGUI()
    {
        if (doShow)
        {
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(Screen.width / 1200.0f, Screen.height / 800.0f, 1));

            // if you want to write all the Debug.Log/LogError to a text component to show in UI during playtest
            GUI.TextArea(new Rect(10, 10, 540, 370), myLog);
        }
    }
}
