/*
 * Builds the AppLoader and MainScene object trees in code. BuildMainScene adds the manager
 * components, then the message box, input box and channel button templates, then the canvas views,
 * then the header and dialogs. Each view's fields are wired in a fixed order: fields that need a
 * specific object are assigned first, and Fill then gives every public engine-type field that is
 * still null a plain child control from Control. Event handlers are joined afterwards, either with
 * AddListener or through Trigger's EventTrigger entries, so they always reach controls that
 * already exist.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// The app's two scenes, AppLoader and MainScene, built in code as their scene files and prefabs
/// would build them: the real components, every public field that the scripts use wired, and the
/// handlers that the scripts leave to the inspector joined to their controls' events. UI fields
/// that need no more than a plain control get one from Fill.
/// </summary>
public static class SceneBuilder
{
    private const string BLEDeviceName = "DSP";
    private const string BLEServiceUUID = "ffe0";
    private const string BLESubscribeCharacteristic = "ffe1";
    private const string BLEWriteCharacteristic = "ffe2";

    public static void BuildAppLoader()
    {
        // All four components sit on one object, added in this order; Unity runs each component's
        // Awake as it is added to an active object, so earlier components are already awake when
        // later ones start.
        GameObject loader = new GameObject("AppLoader");
        loader.AddComponent<JSONReader>();
        loader.AddComponent<Persister>();
        loader.AddComponent<LogReportManager>();
        loader.AddComponent<AppLoader>();
    }

    public static void BuildMainScene()
    {
        // Singletons: each keeps itself across reloads and removes its later duplicates.
        GameObject managers = new GameObject("Managers");
        managers.AddComponent<JSONReader>();
        managers.AddComponent<Persister>();
        managers.AddComponent<CommManager>();
        managers.AddComponent<USB_FTDI>();
        // The Bluetooth component is kept so the constants above can be copied into its device,
        // service and characteristic fields.
        BluetoothManager bluetooth = managers.AddComponent<BluetoothManager>();
        bluetooth.DeviceName = BLEDeviceName;
        bluetooth.ServiceUUID = BLEServiceUUID;
        bluetooth.SubscribeCharacteristic = BLESubscribeCharacteristic;
        bluetooth.WriteCharacteristic = BLEWriteCharacteristic;
        managers.AddComponent<ChangeLanguage>();
        managers.AddComponent<LogReportManager>();

        // The templates are built before any view because most views below take messageBoxPrefab
        // or inputBoxPrefab and must have it set before Fill runs.
        MessageBox messageBoxPrefab = MessageBoxPrefab();
        InputBoxModifier inputBoxPrefab = InputBoxPrefab();
        GameObject channelButtonPrefab = Player.NewPrefab("ChannelButton");
        channelButtonPrefab.AddComponent<Image>();
        channelButtonPrefab.AddComponent<Button>().image = channelButtonPrefab.GetComponent<Image>();
        // The channel button gets the same Image, Button and "Text" child layout that Control
        // gives a plain button.
        Child<Text>(channelButtonPrefab.transform, "Text");

        GameObject updaters = new GameObject("Updaters");
        updaters.AddComponent<FWBinaryManager>().messageBoxPrefab = messageBoxPrefab;
        updaters.AddComponent<BC127UpdaterManager>().messageBoxPrefab = messageBoxPrefab;

        // Without an EventSystem no pointer, select or move events reach the UI, so none of the
        // EventTrigger entries added below would fire.
        new GameObject("EventSystem").AddComponent<EventSystem>();
        Transform canvas = new GameObject("Canvas", typeof(Canvas)).transform;

        // Views
        InputPanel inputPanel = Child<InputPanel>(canvas, "InputPanel");
        // gain and rta are set before Fill because Fill skips fields that are already non-null;
        // run the other way round, Fill would put plain placeholder objects in these fields.
        inputPanel.gain = InputGain(inputPanel.transform);
        inputPanel.rta = RTA(inputPanel.transform, "InputRTA");
        Fill(inputPanel);

        PopupEQ_RTA popup = Child<PopupEQ_RTA>(canvas, "PopupEQ_RTA");
        popup.RTA = RTA(popup.transform, "RTA");
        // A null popup makes EQ add a Close button, so this is the EQ shown inside the popup.
        popup.EQ = EQ(popup.transform, "EQ", messageBoxPrefab, null);
        popup.EQ.isEQExpandedPopup = true;

        OutputPanel outputPanel = Child<OutputPanel>(canvas, "OutputPanel");
        // The six out arguments write straight into outputPanel's fields, so Fill afterwards
        // leaves them alone.
        OutputModifiers(outputPanel.transform, messageBoxPrefab, channelButtonPrefab, popup,
            out outputPanel.summing, out outputPanel.crossover, out outputPanel.accuBass, out outputPanel.rta, out outputPanel.eq, out outputPanel.allPass);
        Fill(outputPanel);
        // This can only run after Fill, because the scroll bar is one of the fields Fill creates
        // and Trigger needs a live component.
        Trigger(outputPanel.verticalScrollBar, EventTriggerType.Select, outputPanel.OnSelectVerticalScrollBar);

        DashboardPanel dashboard = Child<DashboardPanel>(canvas, "DashboardPanel");
        dashboard.gain = InputGain(dashboard.transform);
        OutputModifiers(dashboard.transform, messageBoxPrefab, channelButtonPrefab, popup,
            out dashboard.summing, out dashboard.crossover, out dashboard.accuBass, out dashboard.outRTA, out dashboard.eqLeft, out dashboard.allPass);
        Fill(dashboard);
        // UI draws later siblings on top, so moving the popup last puts it above the input, output
        // and dashboard panels built before it; it starts hidden.
        popup.transform.SetAsLastSibling();
        popup.gameObject.SetActive(false);

        ViewSelectorPanel viewSelector = Child<ViewSelectorPanel>(canvas, "ViewSelectorPanel");
        viewSelector.inputPanel = inputPanel;
        viewSelector.outputPanel = outputPanel;
        viewSelector.dashboardPanel = dashboard;
        Fill(viewSelector);

        MemoriesModifier memories = Child<MemoriesModifier>(canvas, "Memories");
        memories.messageBoxPrefab = messageBoxPrefab;
        Fill(memories);
        // These arrays read fields that only Fill has created, so they must be built after
        // Fill(memories).
        Button[] memoryButtons = { memories.memory1Btn, memories.memory2Btn, memories.memory3Btn, memories.memory4Btn };
        Text[] memoryTexts = { memories.textMem1, memories.textMem2, memories.textMem3, memories.textMem4 };
        for (int i = 0; i < memoryButtons.Length; i++)
        {
            // memory copies the loop index so each lambda keeps its own slot instead of sharing
            // the loop variable.
            int memory = i;
            Trigger(memoryButtons[i], EventTriggerType.PointerDown, () => memories.OnPointerDown(memory));
            Trigger(memoryTexts[i], EventTriggerType.PointerClick, () => memories.clickOnTextBox(memory));
        }

        // Header and its dialogs
        BluetoothDeviceList deviceList = Child<BluetoothDeviceList>(canvas, "BluetoothDeviceList");
        deviceList.messageBoxPrefab = messageBoxPrefab;
        Fill(deviceList);
        // ContainerBox is one of the fields Fill created; the device list starts closed.
        deviceList.ContainerBox.SetActive(false);

        HeaderPanel header = Child<HeaderPanel>(canvas, "HeaderPanel");
        header.messageBoxPrefab = messageBoxPrefab;
        header.inputBoxPrefab = inputBoxPrefab;
        header.BTDeviceList = deviceList;
        Fill(header);
        // The product dropdown gets an extra "Arrow" child that Control does not make for a
        // dropdown.
        Child<RectTransform>(header.ProductDropdown.transform, "Arrow");
        header.HWConnectionStatusLabel.text = "(No DSP connected)";
        header.HWConnectionStatusLabel.gameObject.AddComponent<LocalizationText>().textId = TextID.HW_connection_status_label;
        // The selected index is dropped; each handler is given the dropdown itself and reads what
        // it needs from it.
        header.SiteFileDropdown.onValueChanged.AddListener(value => header.OnValueChangeSiteFileDropdown(header.SiteFileDropdown));
        header.ToolsDropdown.onValueChanged.AddListener(value => header.OnValueChangedToolsDropdown(header.ToolsDropdown));
        header.HelpDropdown.onValueChanged.AddListener(value => header.OnValueChangeHelpDropdown(header.HelpDropdown));

        FWAutoUpdateModifier autoUpdate = Child<FWAutoUpdateModifier>(canvas, "FWAutoUpdate");
        autoUpdate.messageBoxPrefab = messageBoxPrefab;
        Fill(autoUpdate);
        autoUpdate.gameObject.SetActive(false);
        // The auto-update panel is passed to the CommManager on the managers object after the
        // panel exists, and the panel starts hidden.
        managers.GetComponent<CommManager>().firmwareAutoUpdatePanel = autoUpdate;

        // About and LogReportForm are made as root objects, not under the canvas.
        AboutMenuModifier about = new GameObject("About").AddComponent<AboutMenuModifier>();
        Fill(about);
        // The Close button is a child of the ContainerBox that Fill created, so it is hidden
        // together with the box at 276.
        Button close = Child<Button>(about.ContainerBox.transform, "Close");
        close.onClick.AddListener(about.closeWindow);
        about.ContainerBox.SetActive(false);

        LogReportForm report = new GameObject("LogReportForm").AddComponent<LogReportForm>();
        Fill(report);
        Trigger(report.FirstName, EventTriggerType.Select, report.FirstNameOnSelect);
        Trigger(report.LastName, EventTriggerType.Select, report.LastNameOnSelect);
        Trigger(report.EMail, EventTriggerType.Select, report.EMailNameOnSelect);
        Trigger(report.Detail, EventTriggerType.Select, report.DetailNameOnSelect);
        report.ContainerBox.SetActive(false);
    }

    private static MessageBox MessageBoxPrefab()
    {
        MessageBox box = Player.NewPrefab("MessageBox").AddComponent<MessageBox>();
        Fill(box);
        box.rightButton.onClick.AddListener(box.RightButtonOnPointerUp);
        box.leftButton.onClick.AddListener(box.LeftButtonOnPointerUp);
        // The centre button runs the left button's handler, the same as the left button does.
        box.centerButton.onClick.AddListener(box.LeftButtonOnPointerUp);
        box.gameObject.SetActive(false);
        return box;
    }

    private static InputBoxModifier InputBoxPrefab()
    {
        InputBoxModifier box = Player.NewPrefab("InputBox").AddComponent<InputBoxModifier>();
        Fill(box);
        box.gameObject.SetActive(false);
        return box;
    }

    private static InputGainModifier InputGain(Transform parent)
    {
        InputGainModifier gain = Child<InputGainModifier>(parent, "InputGain");
        Fill(gain);
        // The slider's pointer-up and keyboard-move events both go to the gain modifier; the range
        // of -20 to 12 is then set on the slider itself.
        Trigger(gain.inputGainSlider, EventTriggerType.PointerUp, gain.sliderPointerUp);
        Trigger(gain.inputGainSlider, EventTriggerType.Move, gain.sliderMove);
        gain.inputGainSlider.minValue = -20;
        gain.inputGainSlider.maxValue = 12;
        return gain;
    }

    private static RTABaseController RTA(Transform parent, string name)
    {
        RTABaseController rta = Child<RTABaseController>(parent, name);
        // 30 bars match the 30 band bytes of RTAObject; the controller's Update reads rtaData[i]
        // for each bar and memory bar, so neither count may go above 30.
        rta.bars = Children<Image>(rta.transform, "Bar", 30);
        rta.memoryBars = Children<Image>(rta.transform, "MemoryBar", 30);
        // Store and recall buttons number cMaxRTAMemories (4), one per rtaMemories slot, because
        // the button index is used directly as the memory slot.
        rta.storeMemoryBtns = Children<Button>(rta.transform, "Store", RTABaseController.cMaxRTAMemories);
        rta.recallMemoryBtns = Children<Button>(rta.transform, "Recall", RTABaseController.cMaxRTAMemories);
        // Fill runs last, so the four arrays set above are not replaced by its default two-element
        // arrays.
        Fill(rta);
        return rta;
    }

    private static void OutputModifiers(Transform parent, MessageBox messageBoxPrefab, GameObject channelButtonPrefab, PopupEQ_RTA popup,
        out SummingModifier summing, out CrossoverOutDelayModifier crossover, out AccuBassModifier accuBass,
        out RTABaseController rta, out EQBaseController eq, out OutputAllPassModifier allPass)
    {
        summing = Child<SummingModifier>(parent, "Summing");
        summing.messageBoxPrefab = messageBoxPrefab;
        summing.channelPref = channelButtonPrefab;
        Fill(summing);
        SummingModifier s = summing;
        foreach (Slider level in new[] { s.levelStereoSlider, s.levelLeftSlider, s.levelRightSlider })
        {
            // minValue takes OUTCH_LEVEL_MAX (-60) and maxValue takes OUTCH_LEVEL_MIN (0), because
            // MIN names the top of the level range; each slider therefore runs from -60 to 0 dB.
            level.minValue = StaticVars.OUTCH_LEVEL_MAX;
            level.maxValue = StaticVars.OUTCH_LEVEL_MIN;
        }
        Trigger(s.levelStereoSlider, EventTriggerType.Drag, s.sliderOutputLevelStereoOnDrag);
        Trigger(s.levelStereoSlider, EventTriggerType.PointerUp, s.sliderOutputLevelStereoPointerUp);
        // The left handler's keys move both sides and the stereo slider when the sides are linked.
        Trigger(s.levelStereoSlider, EventTriggerType.Move, s.sliderOutputLevelLeftOnMove);
        Trigger(s.levelLeftSlider, EventTriggerType.Drag, s.sliderOutputLevelLeftOnDrag);
        Trigger(s.levelLeftSlider, EventTriggerType.PointerUp, s.sliderOutputLevelLeftPointerUp);
        Trigger(s.levelLeftSlider, EventTriggerType.Move, s.sliderOutputLevelLeftOnMove);
        Trigger(s.levelRightSlider, EventTriggerType.Drag, s.sliderOutputLevelRightOnDrag);
        Trigger(s.levelRightSlider, EventTriggerType.PointerUp, s.sliderOutputLevelRightPointerUp);
        Trigger(s.levelRightSlider, EventTriggerType.Move, s.sliderOutputLevelRightOnMove);
        s.ADSRoutingLeft.onValueChanged.AddListener(value => s.OnValueChangedADSRoutingLeftDropdown());
        s.ADSRoutingRight.onValueChanged.AddListener(value => s.OnValueChangedADSRoutingRightDropdown());

        crossover = Child<CrossoverOutDelayModifier>(parent, "Crossover");
        // The crossover slider is built and filled first and assigned before Fill(crossover), so
        // Fill does not swap in a plain DualSliderController.
        DualSliderController xover = Child<DualSliderController>(crossover.transform, "xoverSlider");
        Fill(xover);
        crossover.xoverSlider = xover;
        Fill(crossover);

        accuBass = Child<AccuBassModifier>(parent, "AccuBass");
        Fill(accuBass);

        rta = RTA(parent, "OutputRTA");
        eq = EQ(parent, "EQ", messageBoxPrefab, popup);
        // The EQ is given the same RTA controller that is returned through the rta out parameter,
        // so both refer to one RTA view.
        eq.outputRTA = rta;

        allPass = Child<OutputAllPassModifier>(parent, "AllPass");
        Fill(allPass);
        // The Q range is the sliders' own, set before any listener could take the clamp for an edit.
        for (int i = 0; i < 2; i++)
        {
            // A chained assignment gives the left and right sliders of the same index identical
            // limits.
            allPass.QSlidersLeft[i].minValue = allPass.QSlidersRight[i].minValue = OutputAllPassModifier.cMinQ;
            allPass.QSlidersLeft[i].maxValue = allPass.QSlidersRight[i].maxValue = OutputAllPassModifier.cMaxQ;
        }
    }

    private static EQBaseController EQ(Transform parent, string name, MessageBox messageBoxPrefab, PopupEQ_RTA popup)
    {
        EQBaseController eq = Child<EQBaseController>(parent, name);
        eq.messageBoxPrefab = messageBoxPrefab;
        eq.popupPanel = popup;
        // The three containers are set before Fill so they get their layout and line components
        // rather than bare objects.
        eq.SlidersContainer = Child<HorizontalLayoutGroup>(eq.transform, "SlidersContainer").transform;
        eq.PEQSlidersContainer = Child<HorizontalLayoutGroup>(eq.transform, "PEQSlidersContainer").transform;
        eq.LinesContainer = Child<UILineRenderer>(eq.transform, "LinesContainer").transform;
        Fill(eq);
        // The Q slider Fill created gets a range of 0.25 to 30.
        eq.QFilterSlider.minValue = 0.25f;
        eq.QFilterSlider.maxValue = 30;
        // For each of the 30 bands one graphic slider and one PEQ slider are made, and band
        // captures the index for their lambdas.
        for (int i = 0; i < 30; i++)
        {
            int band = i;
            Slider slider = EQSlider(eq.SlidersContainer, "Band" + i, i);
            Trigger(slider, EventTriggerType.Select, () => eq.sliderEQOnSelect(band));
            Trigger(slider, EventTriggerType.Deselect, eq.sliderEQOnDeselect);
            Trigger(slider, EventTriggerType.PointerUp, () => eq.sliderEQPointerUp(band));
            Trigger(slider, EventTriggerType.PointerClick, () => eq.sliderEQOnClick(band));

            Slider peqSlider = EQSlider(eq.PEQSlidersContainer, "PEQBand" + i, i);
            Trigger(peqSlider, EventTriggerType.Select, () => eq.sliderEQOnSelect(band));
            Trigger(peqSlider, EventTriggerType.Deselect, eq.sliderEQOnDeselect);
            // Only the PEQ sliders get a pointer-down handler, and their pointer-up goes to
            // sliderPEQPointerUp rather than sliderEQPointerUp.
            Trigger(peqSlider, EventTriggerType.PointerDown, eq.sliderEQPointerDown);
            Trigger(peqSlider, EventTriggerType.PointerUp, () => eq.sliderPEQPointerUp(band));
            Trigger(peqSlider, EventTriggerType.PointerClick, () => eq.sliderEQOnClick(band));
        }
        Trigger(eq.LeftQBubble, EventTriggerType.PointerDown, eq.leftQbubblePointerDown);
        Trigger(eq.LeftQBubble, EventTriggerType.PointerUp, eq.leftQbubblePointerUp);
        Trigger(eq.RightQBubble, EventTriggerType.PointerDown, eq.rightQbubblePointerDown);
        Trigger(eq.RightQBubble, EventTriggerType.PointerUp, eq.rightQbubblePointerUp);
        Trigger(eq.DrawEQArea, EventTriggerType.PointerDown, eq.PointerDownOnDrawEQArea);
        Trigger(eq.DrawEQArea, EventTriggerType.PointerUp, eq.PointerUpOnDrawEQArea);
        Trigger(eq.QFilterSlider, EventTriggerType.PointerUp, eq.sliderQFilterMainPointerUp);
        Trigger(eq.QFilterSlider, EventTriggerType.PointerClick, eq.sliderQFilterMainOnClick);
        Trigger(eq.QFilterSlider, EventTriggerType.Drag, eq.sliderQFilterMainDrag);
        Trigger(eq.QFilterSlider, EventTriggerType.Move, eq.sliderQFilterMainMove);
        // A non-null popup marks this EQ as a panel EQ, which gets a Maximize button; the popup's
        // own EQ gets a Close button instead.
        if (popup != null)
        {
            Button maximize = Child<Button>(eq.transform, "Maximize");
            maximize.onClick.AddListener(eq.Maximize);
        }
        else
        {
            Button close = Child<Button>(eq.transform, "Close");
            // The popup is looked up among the button's parents when it is clicked, not while the
            // scene is built.
            close.onClick.AddListener(() => eq.GetComponentInParent<PopupEQ_RTA>().HidePopup());
        }
        return eq;
    }

    /// <summary>
    /// A slider column with its handle, placed as the container's layout group lays the 30 columns
    /// out from left to right; its x is where its column starts, as the draw EQ hit test reads it.
    /// </summary>
    private static Slider EQSlider(Transform container, string name, int column)
    {
        // Worked example: if the container is 300 wide with xMin -150, each column is 10 wide and
        // column 3 sits at x = -150 + 10 * 3 = -120. With pivot x at 0 that x is the column's left
        // edge.
        Slider slider = Control<Slider>(container, name);
        Rect area = container.GetComponent<RectTransform>().rect;
        RectTransform rect = slider.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(area.width / 30, area.height);
        rect.pivot = new Vector2(0, 0.5f);
        rect.localPosition = new Vector3(area.xMin + area.width / 30 * column, 0, 0);
        // Every band slider runs vertically from -12 to 12.
        slider.minValue = -12;
        slider.maxValue = 12;
        slider.direction = Slider.Direction.BottomToTop;
        return slider;
    }

    /// <summary>
    /// A new child object holding a component of type T.
    /// </summary>
    public static T Child<T>(Transform parent, string name) where T : Component
    {
        // SetParent with worldPositionStays false keeps the new object's local position and scale
        // as given, relative to the parent.
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        // Transform types are not added as components; the object's own transform is returned in
        // their place.
        return typeof(T) == typeof(RectTransform) || typeof(T) == typeof(Transform) ? (T)(Component)go.transform : go.AddComponent<T>();
    }

    private static T[] Children<T>(Transform parent, string name, int count) where T : Component
    {
        // Controls are named name plus index, for example "Bar0" to "Bar29" for 30 bars.
        T[] children = new T[count];
        for (int i = 0; i < count; i++)
        {
            children[i] = Control<T>(parent, name + i);
        }
        return children;
    }

    /// <summary>
    /// Gives each unset public field of an engine type (a control, a GameObject, a Transform, or an
    /// array of controls) a child object of that name holding it.
    /// </summary>
    public static void Fill(Component component)
    {
        // Only public instance fields are visited; static fields such as rtaMemories are never
        // filled.
        foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            Type type = field.FieldType;
            // Fields that are already set are skipped, and so are fields of a non-engine type; for
            // arrays the element type is tested.
            if (field.GetValue(component) != null || !IsEngineType(type.IsArray ? type.GetElementType() : type))
            {
                continue;
            }
            if (type.IsArray)
            {
                // Each array gets exactly two elements, named after the field plus 0 and 1.
                Array array = Array.CreateInstance(type.GetElementType(), 2);
                for (int i = 0; i < array.Length; i++)
                {
                    array.SetValue(Control(type.GetElementType(), component.transform, field.Name + i), i);
                }
                field.SetValue(component, array);
            }
            else
            {
                field.SetValue(component, Control(type, component.transform, field.Name));
            }
        }
    }

    private static bool IsEngineType(Type type)
    {
        // && binds tighter than ||, so MinimumSlider and MaximumSlider are accepted whatever their
        // namespace, and every other type must be a GameObject or Component in a namespace
        // starting with "UnityEngine".
        return type.Namespace != null && type.Namespace.StartsWith("UnityEngine") && (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            || type == typeof(MinimumSlider) || type == typeof(MaximumSlider);
    }

    private static T Control<T>(Transform parent, string name) where T : Component
    {
        return (T)Control(typeof(T), parent, name);
    }

    /// <summary>
    /// A plain control as the editor's UI menu makes it: a selectable with its image and label, a
    /// slider with its handle, a field with its text.
    /// </summary>
    private static object Control(Type type, Transform parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        // A GameObject or Transform field gets the bare new object and no component.
        if (type == typeof(GameObject))
        {
            return go;
        }
        if (typeof(Transform).IsAssignableFrom(type))
        {
            return go.transform;
        }
        // An abstract field type cannot be added as a component, so a HorizontalLayoutGroup is
        // added in its place.
        if (type.IsAbstract)
        {
            type = typeof(HorizontalLayoutGroup);
        }
        if (typeof(Selectable).IsAssignableFrom(type))
        {
            // The Image is added before the selectable so GetComponent<Image> below finds it to
            // use as targetGraphic.
            go.AddComponent<Image>();
        }
        Component component = go.AddComponent(type);
        if (component is Selectable selectable)
        {
            selectable.targetGraphic = go.GetComponent<Image>();
        }
        // Buttons, toggles, dropdowns and input fields get a "Text" child; dropdowns use it as
        // their caption and input fields as their text component.
        if (component is Button || component is Toggle || component is Dropdown || component is InputField)
        {
            Text label = Child<Text>(go.transform, "Text");
            if (component is Dropdown dropdown)
            {
                dropdown.captionText = label;
            }
            if (component is InputField field)
            {
                field.textComponent = label;
            }
        }
        if (component is Slider slider)
        {
            slider.handleRect = Child<RectTransform>(go.transform, "Handle");
            slider.fillRect = Child<RectTransform>(go.transform, "Fill");
        }
        // A DualSliderController is filled here as well, so its own control fields are never left
        // null.
        if (component is DualSliderController dual)
        {
            Fill(dual);
        }
        return component;
    }

    /// <summary>
    /// Joins an inspector handler to one of the control's events through its EventTrigger.
    /// </summary>
    private static void Trigger(Component control, EventTriggerType type, UnityAction handler)
    {
        // An existing EventTrigger is reused, so one control can hold several entries, such as the
        // four added to each EQ slider.
        EventTrigger trigger = control.GetComponent<EventTrigger>() ?? control.gameObject.AddComponent<EventTrigger>();
        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = type;
        // The event data is dropped, because the handlers take no arguments.
        entry.callback.AddListener(data => handler());
        trigger.triggers.Add(entry);
    }
}
