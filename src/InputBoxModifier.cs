/*
 * A modal text-entry panel: Show clears and focuses the field, and OK, Cancel or Enter hide it and
 * run the matching delegate. A delegate runs only after it has been registered with
 * setOKBtnDelegate or setCancelBtnDelegate. The entered text is kept until Hide and is read
 * through getUserInput with its line breaks removed.
 */
using UnityEngine;
using UnityEngine.UI;

public class InputBoxModifier : MonoBehaviour
{
    public delegate void callbackFncs();//Delegate

    public InputField inputFieldText;
    public Button OkButton;
    public Button CancelButton;
    public Text promptText;

    protected callbackFncs _OKBtnCallback;//Delegate Callback
    protected callbackFncs _CancelBtnCallback;//Delegate Callback
    private bool _mustCallCallbackOK = false;
    private bool _mustCallCallbackCancel = false;
    private bool _formIsOnScreen = false;
    /// <summary>
    /// Static, so all instances share it: Enter fires OK once per press and rearms only when both
    /// Return and keypad Enter are up.
    /// </summary>
    private static  bool _enterKeyWasAlreadyPressed = false;
    private string _userInputText;

    void Start()
    {
        OkButton.onClick.AddListener(() =>
        {
            _userInputText = inputFieldText.text;
            // Hide empties _userInputText, but OkButtonCallback then copies the field text again,
            // so the input survives.
            Hide();
            OkButtonCallback();
        });
        CancelButton.onClick.AddListener(() =>
        {
            Hide();
            if(_mustCallCallbackCancel)
                if (_CancelBtnCallback != null)
                    _CancelBtnCallback();
        });
    }

    void Update()
    {
        if (_enterKeyWasAlreadyPressed == false)
        {
            if (Input.GetKey(KeyCode.KeypadEnter) || Input.GetKey(KeyCode.Return))
            {
                _enterKeyWasAlreadyPressed = true;
                OkButtonCallback();
            }
        }
        if (Input.GetKey(KeyCode.KeypadEnter) == false && Input.GetKey(KeyCode.Return) == false)
        {
            _enterKeyWasAlreadyPressed = false;
        }
    }

    public bool isOnScreen()
    {
        return _formIsOnScreen;
    }

    public void Show()
    {
        inputFieldText.text = "";
        _userInputText = "";
        gameObject.SetActive(true);
        inputFieldText.Select();
        inputFieldText.ActivateInputField();
        // isOnScreen reports this flag, and both OK and Hide clear it.
        _formIsOnScreen = true;
    }

    private void OkButtonCallback()
    {
        // Reads the field directly, so Enter yields the same text as a button click.
        _userInputText = inputFieldText.text;
        _formIsOnScreen = false;
        gameObject.SetActive(false);
        if (_mustCallCallbackOK)
            if (_OKBtnCallback != null)
                _OKBtnCallback();
    }

    public void setPromptText(string text)
    {
        promptText.text = text;
    }

    public void setOKBtnDelegate(callbackFncs callback)
    {
        _OKBtnCallback = callback;
        _mustCallCallbackOK = true;
    }

    public void setCancelBtnDelegate(callbackFncs callback)
    {
        _CancelBtnCallback = callback;
        _mustCallCallbackCancel = true;
    }

    public void Hide()
    {
        _formIsOnScreen = false;
        _userInputText = "";
        gameObject.SetActive(false);
    }

    public string getUserInput()
    {
        // CRLF pairs are removed first, then lone LF and CR, so "ab\r\nc" becomes "abc".
        return _userInputText.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
    }    
}
