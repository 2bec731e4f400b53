/*
 * Lets the user pick a bundled firmware image and confirm it before an update starts.
 * FillFirmwareList scans the Resources folder for .bin files and keeps each full path in
 * firmwareFullPath at the same index as its dropdown option. The OK button opens a shared message
 * box whose No and Yes buttons run the two private handlers. Yes records the chosen path and
 * version, moves FWBinaryManager into its send-update state and sends a report. Either answer
 * hides the panel and clears CommManager._runFirmwareAutoUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class FWAutoUpdateModifier : MonoBehaviour
{
    public Text PromptText;
    public Dropdown FirmareList;
    public Button OkBtn;

    private int firmwareProductSelected;
    private String[] firmwareFullPath;
    private List<string> productNames = new List<string>();

    public MessageBox messageBoxPrefab;
    /// <summary>
    /// Static, so every instance shares one box, and each Start replaces it with a new instance.
    /// </summary>
    private static MessageBox genericMessageBox;

    private int pathIndex;

    public void Start()
    {
        genericMessageBox = Instantiate(messageBoxPrefab);
        genericMessageBox.gameObject.transform.SetParent(transform.root, false);
        OkBtn.onClick.AddListener(() => { OkButtonCallback(); });

        FillFirmwareList();
    }

    public void FillFirmwareList()
    {
        FirmareList.ClearOptions();

        string[] binPaths = Directory.GetFiles(Application.dataPath + "/Resources/", "*.bin");
        firmwareFullPath = new String[binPaths.Length];

        pathIndex = 0;
        foreach (var binPath in binPaths)
        {
            var pathParts = binPath.Split(new[] { "/" }, System.StringSplitOptions.None);
            // The product name is the file name up to its first underscore, so a path ending
            // "/ABC_1.2.bin" gives "ABC".
            var productName = pathParts[pathParts.Length - 1].Split(new[] { "_" }, System.StringSplitOptions.None)[0];
            productNames.Add(productName);
            // Stored at the same index as the dropdown option added for this file, which lets the
            // Yes handler look the path up by FirmareList.value.
            firmwareFullPath[pathIndex] = binPath;
            pathIndex++;
        }

        FirmareList.AddOptions(productNames);
    }

    public void OkButtonCallback()
    {
        // With no bundled image there is nothing to confirm.
        if (FirmareList.options.Count == 0)
            return;

        // Handle UI
        genericMessageBox.setLeftBtnDelegate(updateFirmwareNoMessageBox);
        genericMessageBox.setRightBtnDelegate(updateFirmwareYesMessageBox);
        genericMessageBox.Show(JsonController.GetText(TextID.firmware_autoupdate_confirmation, "Selecting the wrong hardware can lead to unexpected and dangerous results such as the unit getting bricked.") + "\n\n"
            + JsonController.GetText(TextID.model_selected, "Please confirm the hardware model that's been selected is correct: ") + FirmareList.options[FirmareList.value].text,
            JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
    }

    private void updateFirmwareYesMessageBox()
    {
        firmwareProductSelected = FirmareList.value;

        gameObject.SetActive(false);

        FWBinaryManager.firmwarePath = firmwareFullPath[firmwareProductSelected];
        FWBinaryManager.state = FWBinaryManager.UpdateState.sendUpdateCmd;
        var nameParts = FWBinaryManager.firmwarePath.Split(new[] { "_" }, System.StringSplitOptions.None);
        // The version is the text after the path's last underscore, less its four-character
        // extension, so "ABC_1.2.bin" stores "1.2".
        PlayerPrefs.SetString("current_FW_version", nameParts[nameParts.Length - 1].Substring(0, nameParts[nameParts.Length - 1].Length - 4));
        PlayerPrefs.Save();

        // Send E-mail report
        CommManager.sendNewInstallationEMail(1, 2, FirmareList.options[FirmareList.value].text);
        CommManager._runFirmwareAutoUpdate = false;
    }

    private void updateFirmwareNoMessageBox()
    {
        gameObject.SetActive(false);
        CommManager._runFirmwareAutoUpdate = false;
    }

    public void Show()
    {
        gameObject.SetActive(true);
    }
}
