/*
 * Shows a message with zero, one or two buttons, depending on which labels are passed. Releasing a
 * side button hides the box and then runs the callback registered for that side, if there is one.
 */
using UnityEngine;
using UnityEngine.UI;

public class MessageBox : MonoBehaviour
{
    //Controls in the scene
    public Text messageToShow;
    public Button rightButton;
    public Button leftButton;
    public Button centerButton;
    public Image background;

    //Callbacks events for each button, if the field is leaved in null the button will close the box 
    public delegate void callbackFncs();
    protected callbackFncs rightBtnCallback;
    protected callbackFncs leftBtnCallback;


    #region PUBLIC METHODS
    public void Show(string message, string leftBtnText = "", string rightBtnText = "")
    {
        gameObject.SetActive(true);
        messageToShow.text = message;

        // With neither label given, no button is shown, so the box closes only when Hide is
        // called.
        if (rightBtnText == "" && leftBtnText == "")
        {
            rightButton.gameObject.SetActive(false);
            leftButton.gameObject.SetActive(false);

            centerButton.gameObject.SetActive(false);
        }
        else if (rightBtnText == "" || leftBtnText == "")
        {
            rightButton.gameObject.SetActive(false);
            leftButton.gameObject.SetActive(false);

            centerButton.gameObject.SetActive(true);
            if (rightBtnText != "") { centerButton.GetComponentInChildren<Text>().text = rightBtnText; }
            else { centerButton.GetComponentInChildren<Text>().text = leftBtnText; }
        }
        else
        {
            rightButton.gameObject.SetActive(true);
            leftButton.gameObject.SetActive(true);

            centerButton.gameObject.SetActive(false);

            rightButton.GetComponentInChildren<Text>().text = rightBtnText;
            leftButton.GetComponentInChildren<Text>().text = leftBtnText;
        }
    }

    public void setRightBtnDelegate(callbackFncs callback)
    {
        rightBtnCallback = callback;
        // The flag is set along with the delegate. Passing null still sets the flag, but the null
        // check on release then skips the call.
        callRightCallback = true;
    }

    public void setLeftBtnDelegate(callbackFncs callback)
    {
        leftBtnCallback = callback;
        callLeftCallback = true;
    }
    #endregion

    private bool callLeftCallback;
    private bool callRightCallback;


    #region UI METHODS
    public void RightButtonOnPointerUp()
    {
        // The box is hidden before the callback runs, so a callback that calls Show again leaves
        // the new message visible.
        Hide();
        if (callRightCallback && rightBtnCallback != null)
        {
            rightBtnCallback();
        }
    }

    public void LeftButtonOnPointerUp()
    {
        Hide();
        if (callLeftCallback && leftBtnCallback != null)
        {
            leftBtnCallback();
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
    #endregion
}
