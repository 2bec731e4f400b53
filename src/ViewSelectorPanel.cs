using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Switches between the input, output and dashboard views and picks the channel they show. The
/// channel dropdown lists the input channels on the input view and the output channels on the
/// other two; the dashboard shows the last input channel picked together with the output channel.
/// </summary>
public class ViewSelectorPanel : MonoBehaviour
{
    public enum ActiveView
    {
        Input,
        Output,
        Dashboard
    }

    /// <summary>
    /// Static, so the view survives a scene reload and other panels can read it.
    /// </summary>
    public static ActiveView currentView = ActiveView.Input;

    /// <summary>
    /// One-shot request, set after a preset recall: the shown channels are initialized again from
    /// the device model.
    /// </summary>
    public static bool mustUpdateSelectedDevice = false;

    public InputPanel inputPanel;
    public OutputPanel outputPanel;
    public DashboardPanel dashboardPanel;

    public Button inputViewBtn;
    public Button outputViewBtn;
    public Button dashboardViewBtn;
    public Dropdown channelDropdown;

    private int selectedInputChannel = 0;
    private int selectedOutputChannel = 0;

    void OnEnable()
    {
        HeaderPanel.onDeviceSelected += OnDeviceSelected;
    }

    void OnDisable()
    {
        HeaderPanel.onDeviceSelected -= OnDeviceSelected;
    }

    void Start()
    {
        inputViewBtn.onClick.AddListener(() => { SelectView(ActiveView.Input); });
        outputViewBtn.onClick.AddListener(() => { SelectView(ActiveView.Output); });
        dashboardViewBtn.onClick.AddListener(() => { SelectView(ActiveView.Dashboard); });
        channelDropdown.onValueChanged.AddListener((int value) => { SelectChannel(value); });

        // A product may have been selected before this scene was loaded.
        if (Persister.instance.currentDevice != null)
        {
            OnDeviceSelected(Persister.instance.currentDevice);
        }
    }

    void Update()
    {
        if (mustUpdateSelectedDevice)
        {
            mustUpdateSelectedDevice = false;
            InitializeCurrentView();
        }
    }

    /// <summary>
    /// A new device has other channels, so the selection starts again from the first ones.
    /// </summary>
    private void OnDeviceSelected(Device device)
    {
        selectedInputChannel = 0;
        selectedOutputChannel = 0;
        SelectView(currentView);
    }

    public void SelectView(ActiveView view)
    {
        currentView = view;

        // A panel is activated before it is initialized, so its Awake has run first.
        inputPanel.gameObject.SetActive(view == ActiveView.Input);
        outputPanel.gameObject.SetActive(view == ActiveView.Output);
        dashboardPanel.gameObject.SetActive(view == ActiveView.Dashboard);

        inputViewBtn.image.color = (view == ActiveView.Input) ? StaticVars.UI_BLUE : Color.black;
        outputViewBtn.image.color = (view == ActiveView.Output) ? StaticVars.UI_BLUE : Color.black;
        dashboardViewBtn.image.color = (view == ActiveView.Dashboard) ? StaticVars.UI_BLUE : Color.black;

        Device device = Persister.instance.currentDevice;
        List<string> channelNames = new List<string>();
        if (view == ActiveView.Input)
        {
            foreach (InputChannel channel in device.inputChannels)
            {
                channelNames.Add(channel.chTitle);
            }
        }
        else
        {
            foreach (OutputChannel channel in device.outputChannels)
            {
                channelNames.Add(channel.chTitle);
            }
        }
        channelDropdown.ClearOptions();
        channelDropdown.AddOptions(channelNames);
        // Without notify, so the view is initialized once, below.
        channelDropdown.SetValueWithoutNotify((view == ActiveView.Input) ? selectedInputChannel : selectedOutputChannel);

        InitializeCurrentView();
    }

    public void SelectChannel(int channelIdx)
    {
        if (currentView == ActiveView.Input)
        {
            selectedInputChannel = channelIdx;
        }
        else
        {
            selectedOutputChannel = channelIdx;
        }
        InitializeCurrentView();
    }

    private void InitializeCurrentView()
    {
        Device device = Persister.instance.currentDevice;
        if (device == null)
            return;

        if (currentView == ActiveView.Input)
        {
            inputPanel.Initialize(device.inputChannels[selectedInputChannel]);
        }
        else if (currentView == ActiveView.Output)
        {
            outputPanel.Initialize(device.outputChannels[selectedOutputChannel]);
        }
        else
        {
            dashboardPanel.InitializeInput(device.inputChannels[selectedInputChannel]);
            dashboardPanel.InitializeOutput(device.outputChannels[selectedOutputChannel]);
        }
    }
}
