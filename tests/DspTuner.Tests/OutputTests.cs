/*
 * Drives the output panel's controls against a simulated processor unit and checks both the screen
 * and the packets the unit received. Most tests start from Usb(), which clears the unit state the
 * bench keeps. Online() then waits for the unit, and ShowOutputEQ() switches to the output view
 * and returns its EQ controller. unit.Param returns the stored packet for a command byte and
 * further indices, beginning with that command byte; EQ band gains sit at byte 3 plus the band
 * index, encoded as Gain computes them. Select, Type and App.Key stand in for clicking, typing
 * with Return and pressing keys.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace DspTuner.Tests;

/// <summary>The output panel's EQ, PEQ, auto EQ, RTA, crossover/delay/180° and all-pass.</summary>
public class OutputTests
{
    /// <summary>
    /// Each pick of this Tools entry moves the delay unit one step from inches to centimetres to
    /// milliseconds, and then back to inches.
    /// </summary>
    private const string DelayUnitMenu = "Change output delay unit (in > cm > mS)";

    /// <summary>A new unit (the bench keeps a unit's state across apps) plugged in over USB.</summary>
    private static App Usb()
    {
        // Forget clears the state the bench keeps, so a test doesn't start from another test's EQ
        // or crossover values.
        ProcessorUnit.Forget();
        return new App(UnitLink.Usb);
    }

    /// <summary>Frames until the unit on USB answers alive and its parameters are read.</summary>
    private static ProcessorUnit Online()
    {
        Assert.True(Player.RunUntil(() => Persister.instance.hardwareIsAlive, 15));
        App.Run(3);
        return ProcessorUnit.Current;
    }

    private static EQBaseController ShowOutputEQ()
    {
        App.Find<ViewSelectorPanel>().outputViewBtn.onClick.Invoke();
        App.Run();
        return App.Find<EQBaseController>("OutputPanel/EQ");
    }

    /// <summary>
    /// The band index is the 0-based child position in the container, so band 5 is the sixth
    /// slider.
    /// </summary>
    private static Slider Band(Transform container, int band) => container.GetChild(band).GetComponent<Slider>();

    /// <summary>Clicks the control, which selects it.</summary>
    private static void Select(Component c)
    {
        EventSystem.current.SetSelectedGameObject(c.gameObject);
        App.Run(0.1f);
    }

    /// <summary>Clicks into the field, types and presses Return.</summary>
    private static void Type(InputField field, string text)
    {
        // The field is activated before its text changes, and Return then submits it; each step
        // gets 0.1 s of frames.
        field.ActivateInputField();
        App.Run(0.1f);
        field.text = text;
        App.Key(KeyCode.Return);
        App.Run(0.1f);
    }

    /// <summary>The gain byte the app sends for a dB value.</summary>
    private static byte Gain(float db) => (byte)(255 * ((db + 12) / 24));

    [Fact]
    public void ThirtyBandSlidersKeysFlatBypassAndMuteReachTheUnit()
    {
        using var app = Usb();
        ProcessorUnit unit = Online();
        EQBaseController eq = ShowOutputEQ();
        Slider band5 = Band(eq.SlidersContainer, 5);

        // 3.2 dB lands on the 0.5 dB grid at 3.0, and the text shows the band's 80 Hz together
        // with that gain. The same byte appears in both Param(5, 0, 0) and Param(5, 0, 2).
        Select(band5);
        band5.value = 3.2f;
        App.Run();
        Assert.Equal(3f, band5.value);
        Assert.Equal("80.0Hz / 3.0", eq.dB_Text.text);
        Assert.Equal(Gain(3), unit.Param(5, 0, 0)[3 + 5]);
        Assert.Equal(Gain(3), unit.Param(5, 0, 2)[3 + 5]);

        // The selected slider takes its own step of a tenth of its range (kept on the 0.5 dB
        // grid), then the EQ adds its 0.5 dB.
        App.Key(KeyCode.UpArrow);
        App.Run();
        // Starting from 3 dB: a tenth of the 24 dB range is 2.4, which is 2.5 on the grid, and the
        // EQ's 0.5 more gives 6.
        Assert.Equal(6f, band5.value);
        Assert.Equal(Gain(6), unit.Param(5, 0, 0)[3 + 5]);

        // Flat asks before resetting. After Yes, band 5 is at 0 dB and is sent as 127.
        eq.flatBtn.onClick.Invoke();
        App.Run();
        App.Box("reset the current EQ settings").rightButton.onClick.Invoke();
        App.Run();
        Assert.Equal(0f, band5.value);
        Assert.Equal(127, unit.Param(5, 0, 0)[3 + 5]);

        // Bypass and mute both turn blue, lock the sliders and hide the draw button. Each is sent
        // as its own command packet ending in 1.
        eq.bypassBtn.onClick.Invoke();
        eq.muteBtn.onClick.Invoke();
        App.Run();
        Assert.Equal(StaticVars.UI_BLUE, eq.bypassBtn.image.color);
        Assert.Equal(StaticVars.UI_BLUE, eq.muteBtn.image.color);
        Assert.False(band5.interactable);
        Assert.False(eq.drawEQBtn.gameObject.activeSelf);
        Assert.Equal(new byte[] { 7, 0, 1 }, unit.Param(7, 0));
        Assert.Equal(new byte[] { 25, 0, 1, 1 }, unit.Param(25, 0));
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void OddSideEditThenLinkAsksAndCopiesToTheEvenSide()
    {
        using var app = Usb();
        ProcessorUnit unit = Online();
        EQBaseController eq = ShowOutputEQ();
        Slider band3 = Band(eq.SlidersContainer, 3);

        // In odd mode the button shows '1', and the edit reaches Param(5, 0, 0) only while
        // Param(5, 0, 2) keeps 127. Switching to even shows that side's flat band.
        eq.oddEQBtn.onClick.Invoke();
        Select(band3);
        band3.value = -4f;
        App.Run();
        Assert.Equal(StaticVars.UI_BLUE, eq.oddEQBtn.image.color);
        Assert.Equal("1", eq.oddEQBtn.GetComponentInChildren<Text>().text);
        Assert.Equal(Gain(-4), unit.Param(5, 0, 0)[3 + 3]);
        Assert.Equal(127, unit.Param(5, 0, 2)[3 + 3]);

        eq.evenEQBtn.onClick.Invoke();
        App.Run();
        Assert.Equal(0f, band3.value);

        // Linking from the even side asks to copy channel 2. Yes copies its flat bands over the
        // odd side's -4 dB, on screen and in the unit.
        eq.linkEQBtn.onClick.Invoke();
        App.Run();
        App.Box("copy settings from the channel 2?").rightButton.onClick.Invoke();
        App.Run(1);
        Assert.Equal(StaticVars.UI_BLUE, eq.linkEQBtn.image.color);
        Assert.Equal(0f, band3.value);
        Assert.Equal(127, unit.Param(5, 0, 0)[3 + 3]);
        Assert.Equal(127, unit.Param(5, 0, 2)[3 + 3]);

        // After odd mode is chosen and a new -4 dB edit is made, linking asks about channel 1
        // instead and copies -4 dB into EQValuesRight and into both sides in the unit.
        eq.oddEQBtn.onClick.Invoke();
        band3.value = -4f;
        App.Run();
        eq.linkEQBtn.onClick.Invoke();
        App.Run();
        App.Box("copy settings from the channel 1?").rightButton.onClick.Invoke();
        App.Run(1);
        Assert.Equal(-4f, eq.channel.EQValuesRight[3]);
        Assert.Equal(Gain(-4), unit.Param(5, 0, 0)[3 + 3]);
        Assert.Equal(Gain(-4), unit.Param(5, 0, 2)[3 + 3]);

        // A further press of link raises no box.
        eq.linkEQBtn.onClick.Invoke();
        App.Run();
        Assert.Empty(App.Boxes());
    }

    [Fact]
    public void DrawEqOverTheCurveAreaSetsTheBandUnderThePointerAndSendsAllBands()
    {
        using var app = Usb();
        ProcessorUnit unit = Online();
        EQBaseController eq = ShowOutputEQ();
        Slider band5 = Band(eq.SlidersContainer, 5);

        // Draw mode shows the draw area and turns its button blue.
        eq.drawEQBtn.onClick.Invoke();
        App.Run();
        Assert.True(eq.DrawEQArea.gameObject.activeSelf);
        Assert.Equal(StaticVars.UI_BLUE, eq.drawEQBtn.image.color);

        // A quarter into band 5's column of the draw area
        Vector3[] area = new Vector3[4];
        // The world corners give the area's left edge (index 0) and right edge (index 2). 5.25
        // thirtieths of the width lands a quarter into column 5, and 25 units above the area's
        // centre is the height that gives band 5 its 6 dB.
        eq.DrawEQArea.GetComponent<RectTransform>().GetWorldCorners(area);
        Input.SetMousePosition(new Vector3(area[0].x + (area[2].x - area[0].x) / 30 * 5.25f, eq.DrawEQArea.transform.position.y + 25, 0));
        App.PointerDown(eq.DrawEQArea);
        App.Run();
        App.PointerUp(eq.DrawEQArea);
        App.Run();

        // Only the band under the pointer changes: bands 4 and 6 stay flat on screen, and band 6
        // stays at 127 in the same packet.
        Assert.Equal(6f, band5.value);
        Assert.Equal(0f, Band(eq.SlidersContainer, 4).value);
        Assert.Equal(0f, Band(eq.SlidersContainer, 6).value);
        Assert.Equal(Gain(6), unit.Param(5, 0, 0)[3 + 5]);
        Assert.Equal(127, unit.Param(5, 0, 0)[3 + 6]);
    }

    [Fact]
    public void CurveRunsThroughTheBandHandlesAndThePeqResponse()
    {
        // No unit is plugged in; the curve comes from the app's own band values.
        using var app = new App();
        EQBaseController eq = ShowOutputEQ();
        UILineRenderer line = eq.LinesContainer.GetComponent<UILineRenderer>();
        Band(eq.SlidersContainer, 10).value = 12f;
        App.Run();

        Vector2[] points = line.Points;
        // The 30 band handles leave 29 gaps of curveSegments + 1 points each, plus the first
        // point. x rises strictly, and the highest point is band 10's handle, at index 10 *
        // (curveSegments + 1).
        Assert.Equal(1 + 29 * (eq.curveSegments + 1), points.Length);
        for (int i = 1; i < points.Length; i++) Assert.True(points[i].x > points[i - 1].x);
        Vector2 peak = points.OrderByDescending(p => p.y).First();
        Assert.Equal(points[10 * (eq.curveSegments + 1)], peak);
        Assert.Equal(Color.gray, line.color);

        // With PEQ slider 16 at +6 dB the curve has 232 gaps. Its peak sits at the slider's x, its
        // height is 6 dB scaled by the draw area's height, and both ends return to 0.
        eq.bands10Btn.onClick.Invoke();
        Slider peq16 = Band(eq.PEQSlidersContainer, 16);
        Select(peq16);
        peq16.value = 6f;
        App.Run();
        points = line.Points;
        Assert.Equal(1 + 232 * (eq.curveSegments + 1), points.Length);
        peak = points.OrderByDescending(p => p.y).First();
        Assert.Equal(peq16.transform.position.x, peak.x, 0);
        Assert.Equal(6 * (eq.DrawEQArea.GetComponent<RectTransform>().rect.height / 1.5f) / 15, peak.y, 1);
        Assert.Equal(0f, points[0].y, 0);
        Assert.Equal(0f, points[^1].y, 0);
    }

    [Fact]
    public void PeqBandGainFrequencyTextQSliderAndTextReachTheUnitAndThe30BandSwitchReturns()
    {
        using var app = Usb();
        ProcessorUnit unit = Online();
        EQBaseController eq = ShowOutputEQ();
        // A 30-band slider is pressed and released before the switch to PEQ, and the switch is
        // sent as { 8, 0, 1 }.
        App.PointerDown(Band(eq.SlidersContainer, 3));
        App.PointerUp(Band(eq.SlidersContainer, 3));

        eq.bands10Btn.onClick.Invoke();
        App.Run();
        Assert.Equal(new byte[] { 8, 0, 1 }, unit.Param(8, 0));
        // the mouse over a PEQ slider with no button pressed moves nothing
        Slider peq1 = Band(eq.PEQSlidersContainer, 1);
        // Moving the mouse 30 units with no button pressed leaves the slider where it was.
        float peq1X = peq1.transform.position.x;
        Input.SetMousePosition(new Vector3(peq1X, 0, 0));
        App.Run(0.2f);
        Input.SetMousePosition(new Vector3(peq1X + 30, 0, 0));
        App.Run(0.2f);
        Assert.Equal(peq1X, peq1.transform.position.x);
        Assert.True(eq.PEQSlidersContainer.gameObject.activeSelf);
        Assert.False(eq.SlidersContainer.gameObject.activeSelf);
        // Only some PEQ sliders are shown: slider 16 is active and slider 15 is not.
        Assert.True(Band(eq.PEQSlidersContainer, 16).gameObject.activeSelf);
        Assert.False(Band(eq.PEQSlidersContainer, 15).gameObject.activeSelf);

        // PEQ slider 16 is band 5 in the unit, so its gain goes to byte 3 + 5 of command 12. 4.2
        // dB lands at 4.0, and the text shows 1.0 kHz.
        Slider peq16 = Band(eq.PEQSlidersContainer, 16);
        Select(peq16);
        peq16.value = 4.2f;
        App.Run();
        Assert.Equal("1.0kHz / 4.0", eq.dB_Text.text);
        Assert.Equal(Gain(4), unit.Param(12, 0, 0)[3 + 5]);

        // Frequencies take two bytes per band, low byte first, at 3 + 2 * band, so 1200 reads back
        // from bytes 13 and 14.
        Type(eq.FrequencyInputText, "1200");
        Assert.Equal("1.2kHz", eq.FrequencyInputText.text);
        Assert.Equal(1200f, eq.channel.PEQFrequencyLeft[5]);
        byte[] freqs = unit.Param(20, 0, 0);
        Assert.Equal(1200, freqs[3 + 2 * 5] | freqs[4 + 2 * 5] << 8);

        // The Q slider's value applies on click and release, and the text shows it with a Q
        // suffix.
        eq.QFilterSlider.value = 5f;
        App.Click(eq.QFilterSlider);
        App.PointerUp(eq.QFilterSlider);
        App.Run();
        Assert.Equal("5Q", eq.QFilterText.text);
        Assert.Equal(5f, eq.channel.QValuesLeft[5]);

        // Typing 3.5 moves the slider as well. The unit gets Q as 16 bits spread over 0.25 to
        // 30.25: 3.5 is about 3.25 / 30 of 65535, roughly 7100, and it reads back as 3.5 to two
        // decimals.
        Type(eq.QFilterText, "3.5");
        Assert.Equal("3.5Q", eq.QFilterText.text);
        Assert.Equal(3.5f, eq.QFilterSlider.value);
        byte[] qs = unit.Param(22, 0, 0);
        Assert.Equal(3.5, (qs[3 + 2 * 5] | qs[4 + 2 * 5] << 8) / 65535.0 * 30 + 0.25, 2);

        // Returning to 30 bands sends { 8, 0, 0 }, shows the 30 sliders and hides the Q slider.
        eq.bands30Btn.onClick.Invoke();
        App.Run();
        Assert.Equal(new byte[] { 8, 0, 0 }, unit.Param(8, 0));
        Assert.True(eq.SlidersContainer.gameObject.activeSelf);
        Assert.False(eq.QFilterSlider.gameObject.activeSelf);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void DraggingAQBubbleMovesBothBubblesAndSetsTheBandsQ()
    {
        using var app = new App();
        EQBaseController eq = ShowOutputEQ();
        eq.bands10Btn.onClick.Invoke();
        Select(Band(eq.PEQSlidersContainer, 16));
        // The two bubbles lie on either side of the selected band: the left one below its x and
        // the right one above.
        float left = eq.LeftQBubble.transform.position.x, right = eq.RightQBubble.transform.position.x;
        Assert.True(left < Band(eq.PEQSlidersContainer, 16).transform.position.x && right > left);

        // Dragging the left bubble 4 units to the left moves the right one about 4 units to the
        // right and sets Q between 0.25 and 2. The text shows that Q rounded to two decimals.
        Input.SetMousePosition(new Vector3(left, 0, 0));
        App.PointerDown(eq.LeftQBubble);
        App.Run(0.2f);
        Input.SetMousePosition(new Vector3(left - 4, 0, 0));
        App.Run(0.2f);
        App.PointerUp(eq.LeftQBubble);
        App.Run();

        Assert.InRange(eq.RightQBubble.transform.position.x, right + 3.5f, right + 4.5f);
        Assert.InRange(eq.channel.QValuesLeft[5], 0.25f, 2f);
        Assert.Equal(Math.Round(eq.channel.QValuesLeft[5], 2) + "Q", eq.QFilterText.text);
    }

    /// <summary>Starts auto EQ and frames until it ends with a box containing text.</summary>
    private static MessageBox RunAutoEQ(EQBaseController eq, string endsWith)
    {
        // The button is selected first and then clicked. The 'Optimal results' box is accepted,
        // and a please-wait box must be up before the loop waits up to 20 s for a box with the
        // expected text, which is returned.
        Select(eq.autoEQBtn);
        eq.autoEQBtn.onClick.Invoke();
        App.Run();
        App.Box("Optimal results are obtained").rightButton.onClick.Invoke();
        App.Run();
        Assert.NotNull(App.Box("Please wait"));
        Assert.True(Player.RunUntil(() => App.Boxes().Any(b => b.messageToShow.text.Contains(endsWith)), 20));
        return App.Box(endsWith);
    }

    [Fact]
    public void AutoEqFromTheUnitsRtaIsOfferedAndAcceptKeepsIt()
    {
        using var app = Usb();
        ProcessorUnit unit = Online();
        // Band 10 of the room response is 6 dB above the rest, so its bar fills 128/255 against
        // 64/255: each 6 dB doubles the fill.
        unit.RoomResponseDb[10] = 6;
        EQBaseController eq = ShowOutputEQ();
        RTABaseController rta = App.Find<RTABaseController>("OutputPanel/OutputRTA");
        Assert.Equal(128 / 255f, rta.bars[10].fillAmount, 3);
        Assert.Equal(64 / 255f, rta.bars[9].fillAmount, 3);

        RunAutoEQ(eq, "Do you accept the new EQ settings?").rightButton.onClick.Invoke();
        App.Run(1);

        // Every band is corrected to the mean level: 20 log10(66.13 / 128) and 20 log10(66.13 / 64).
        Assert.Equal(-5.74f, Band(eq.SlidersContainer, 10).value, 2);
        // The mean, 66.13, is (128 + 29 * 64) / 30 = 1984 / 30 over the 30 bars. Band 0 keeps 0 dB
        // while bands 9 and 10 change.
        Assert.Equal(0.28f, Band(eq.SlidersContainer, 9).value, 2);
        Assert.Equal(0f, Band(eq.SlidersContainer, 0).value);
        // Afterwards the button is black again and the unit's EQ near 250 Hz is about -5.74 dB.
        // Bars 9 and 10 match, and the RTA time constant and command 23 are back to their
        // defaults, although { 44, 1, 10 } was sent during the run.
        Assert.Equal(Color.black, eq.autoEQBtn.image.color);
        Assert.Equal(-5.74, unit.EqDb(0, 250), 0);
        Assert.Equal(rta.bars[9].fillAmount, rta.bars[10].fillAmount, 2);
        Assert.Equal(ProcessorUnit.DefaultRtaTimeConstant, unit.RtaTimeConstant[1]);
        Assert.Contains(unit.Received, p => p.SequenceEqual(new byte[] { 44, 1, 10 }));
        Assert.Equal(new byte[] { 23, 0, 0 }, unit.Param(23, 0));
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void AutoEqRejectedRestoresTheBandsOnScreenAndInTheUnit()
    {
        using var app = Usb();
        ProcessorUnit unit = Online();
        // Band 3 is set to +2 dB before auto EQ. Declining restores that value and band 10's flat
        // value, in the unit as well as on screen.
        unit.RoomResponseDb[10] = 6;
        EQBaseController eq = ShowOutputEQ();
        Slider band3 = Band(eq.SlidersContainer, 3);
        Select(band3);
        band3.value = 2f;
        App.Run();

        RunAutoEQ(eq, "Do you accept the new EQ settings?").leftButton.onClick.Invoke();
        App.Run(1);

        Assert.Equal(2f, band3.value);
        Assert.Equal(0f, Band(eq.SlidersContainer, 10).value);
        Assert.Equal(Gain(2), unit.Param(5, 0, 0)[3 + 3]);
        Assert.Equal(127, unit.Param(5, 0, 0)[3 + 10]);
    }

    [Fact]
    public void AutoEqWithNoBandInsideTheCrossoverShowsTheErrorAndRestoresTheUnit()
    {
        using var app = Usb();
        ProcessorUnit unit = Online();
        EQBaseController eq = ShowOutputEQ();
        CrossoverOutDelayModifier crossover = App.Find<CrossoverOutDelayModifier>("OutputPanel/Crossover");
        // The crossover is narrowed to 1050..1200 Hz, with the maximum set first, so that no EQ
        // band lies inside it.
        crossover.xoverSlider.maxSlider.value = CrossoverOutDelayModifier.frequencyToSlider(1200);
        crossover.xoverSlider.minSlider.value = CrossoverOutDelayModifier.frequencyToSlider(1050);
        App.Run();
        Assert.Equal("1050 Hz", crossover.xoverLowText.text);

        // The error box has a single OK button. Closing it leaves every EQValuesLeft band at 0 dB,
        // the button black and the unit's settings restored.
        MessageBox error = RunAutoEQ(eq, "No EQ bands are included within the XOver freqs.");
        Assert.Equal("OK", error.centerButton.GetComponentInChildren<Text>().text);
        error.centerButton.onClick.Invoke();
        App.Run(3);

        Assert.Empty(App.Boxes());
        Assert.All(eq.channel.EQValuesLeft, v => Assert.Equal(0f, v));
        Assert.Equal(Color.black, eq.autoEQBtn.image.color);
        // the RTA time constant and the AccuBass bypass are put back
        Assert.Equal(ProcessorUnit.DefaultRtaTimeConstant, unit.RtaTimeConstant[1]);
        Assert.Equal(new byte[] { 23, 0, 0 }, unit.Param(23, 0));
    }

    [Fact]
    public void RtaBarsFollowTheUnitMemoriesRecallAndThePopupReturnsItsEdits()
    {
        using var app = Usb();
        ProcessorUnit unit = Online();
        // +6 dB on room band 5 leaves every input bar at 64/255, while the output RTA shows
        // 128/255 on bar 5.
        unit.RoomResponseDb[5] = 6;
        App.Run();
        RTABaseController inputRta = App.Find<RTABaseController>("InputPanel/InputRTA");
        Assert.All(inputRta.bars, b => Assert.Equal(64 / 255f, b.fillAmount, 3));

        EQBaseController eq = ShowOutputEQ();
        RTABaseController rta = App.Find<RTABaseController>("OutputPanel/OutputRTA");
        Assert.Equal(128 / 255f, rta.bars[5].fillAmount, 3);
        // Memory 0 stores bar 5 at 128/255. The live bar drops back to 64/255, and the memory bars
        // stay hidden until recall shows them and turns the recall button blue.
        rta.storeMemoryBtns[0].onClick.Invoke();
        unit.RoomResponseDb[5] = 0;
        App.Run();
        Assert.Equal(64 / 255f, rta.bars[5].fillAmount, 3);
        Assert.False(rta.memoryBars[5].gameObject.activeSelf);
        rta.recallMemoryBtns[0].onClick.Invoke();
        App.Run();
        Assert.True(rta.memoryBars[5].gameObject.activeSelf);
        Assert.Equal(128 / 255f, rta.memoryBars[5].fillAmount, 3);
        Assert.Equal(StaticVars.UI_BLUE, rta.recallMemoryBtns[0].image.color);

        Assert.Equal("Tap to expand", eq.tapToExpand.text);
        // Maximize opens the popup on the same channel and disables the panel's EQ and RTA, so
        // while it is open the room response at -6 dB (32/255) shows only in the popup.
        App.Find<Button>("OutputPanel/EQ/Maximize").onClick.Invoke();
        App.Run();
        PopupEQ_RTA popup = App.Find<PopupEQ_RTA>();
        Assert.True(popup.gameObject.activeSelf);
        Assert.False(eq.enabled);
        Assert.False(rta.enabled);
        Assert.Same(eq.channel, popup.EQ.channel);
        unit.RoomResponseDb[5] = -6;
        Slider band7 = Band(popup.EQ.SlidersContainer, 7);
        Select(band7);
        band7.value = 4f;
        App.Run();
        Assert.Equal(32 / 255f, popup.RTA.bars[5].fillAmount, 3);
        Assert.Equal(64 / 255f, rta.bars[5].fillAmount, 3);

        // Closing re-enables both. The popup's band 7 edit shows on the panel and in the unit, and
        // the panel RTA catches up to 32/255.
        App.Find<Button>("PopupEQ_RTA/EQ/Close").onClick.Invoke();
        App.Run();
        Assert.False(popup.gameObject.activeSelf);
        Assert.True(eq.enabled && rta.enabled);
        Assert.Equal(4f, Band(eq.SlidersContainer, 7).value);
        Assert.Equal(32 / 255f, rta.bars[5].fillAmount, 3);
        Assert.Equal(Gain(4), unit.Param(5, 0, 0)[3 + 7]);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void CrossoverSlopesDelaysAnd180ReachTheUnitAndTheDelayUnitCycles()
    {
        using var app = Usb();
        // Edits are held a while after the reading: the please-wait box stays up as long.
        Assert.True(Player.RunUntil(() => CommManager.currentState == CommManager.States.Online, 15));
        // As soon as the link is Online, updateInProgress is set and the please-wait box is up;
        // Online() then waits past it.
        Assert.True(BaseChannelModifier.updateInProgress);
        Assert.Contains(App.Boxes(), b => b.messageToShow.text.StartsWith("Please wait"));
        ProcessorUnit unit = Online();
        ShowOutputEQ();
        CrossoverOutDelayModifier crossover = App.Find<CrossoverOutDelayModifier>("OutputPanel/Crossover");

        // Slider positions 0.3 and 0.8 give 159 Hz and 5024 Hz, sent as two-byte values with the
        // high byte first. Slope index 3 is 24 dB/oct. A 1 ms left delay reads 13.5 in and is sent
        // as 100, a hundred per millisecond.
        crossover.xoverSlider.minSlider.value = 0.3f;
        crossover.xoverSlider.maxSlider.value = 0.8f;
        crossover.lowSlopeDropdown.value = 3;
        crossover.leftDelaySlider.value = 1f;
        crossover.right180Btn.onClick.Invoke();
        App.Run();

        Assert.Equal("159 Hz", crossover.xoverLowText.text);
        Assert.Equal("5024 Hz", crossover.xoverHighText.text);
        Assert.Equal("24 dB/oct", crossover.lowSlopeDropdown.captionText.text);
        Assert.Equal("13.5 in", crossover.leftText.text);
        Assert.Equal(StaticVars.UI_BLUE, crossover.right180Btn.image.color);
        Assert.Equal(new byte[] { 33, 0, 0, 159 }, unit.Param(33, 0));
        Assert.Equal(new byte[] { 34, 0, 5024 >> 8, 5024 & 0xFF }, unit.Param(34, 0));
        Assert.Equal(new byte[] { 35, 0, 3, 0 }, unit.Param(35, 0));
        Assert.Equal(new byte[] { 36, 0, 0, 0, 100 }, unit.Param(36, 0, 0));
        // The right-side 180° press is sent with a 1 in the last byte.
        Assert.Equal(new byte[] { 38, 0, 1, 1 }, unit.Param(38, 0, 1));

        HeaderPanel header = App.Find<HeaderPanel>();
        // 1 ms reads 34.3 cm, then 1.0 ms after the same entry is picked again. 2.5 ms typed into
        // the right field moves its slider and sends 250. The next pick wraps back to inches: 2.5
        // * 13.5 = 33.75, shown as 33.8 in.
        App.Pick(header.ToolsDropdown, DelayUnitMenu);
        Assert.Equal("34.3 cm", crossover.leftText.text);
        App.Pick(header.ToolsDropdown, DelayUnitMenu); // the same entry again
        Assert.Equal("1.0 ms", crossover.leftText.text);
        Type(crossover.rightText, "2.5 ms");
        Assert.Equal(2.5f, crossover.rightDelaySlider.value);
        Assert.Equal(new byte[] { 36, 0, 1, 0, 250 }, unit.Param(36, 0, 1));
        App.Pick(header.ToolsDropdown, DelayUnitMenu);
        Assert.Equal("33.8 in", crossover.rightText.text);
        // Text that isn't a number leaves the field at its previous value.
        Type(crossover.rightText, "far");
        Assert.Equal("33.8 in", crossover.rightText.text);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void MonoChannelShowsOneDelayAndInvertsAndFiltersOnItsLeftSide()
    {
        // On DM-810 the channel at dropdown index 4 is mono: the crossover panel shows its mono
        // part instead of the stereo one, and the all-pass panel hides its right side.
        ProcessorUnit.Forget();
        using var app = new App(UnitLink.Usb, "DM-810");
        ProcessorUnit unit = Online();
        ShowOutputEQ();
        App.Find<ViewSelectorPanel>().channelDropdown.value = 4;
        App.Run();
        CrossoverOutDelayModifier crossover = App.Find<CrossoverOutDelayModifier>("OutputPanel/Crossover");
        Assert.True(crossover.mono.activeSelf);
        Assert.False(crossover.stereo.activeSelf);
        Assert.False(App.Find<OutputAllPassModifier>("OutputPanel/AllPass").rightSide.activeSelf);

        // 2 ms reads 27.0 in (2 * 13.5) and is sent as 200 on side 0, and the mono 180° also goes
        // to side 0.
        crossover.monoDelaySlider.value = 2f;
        crossover.mono180degBtn.onClick.Invoke();
        App.Run();

        Assert.Equal("27.0 in", crossover.monoText.text);
        Assert.Equal(StaticVars.UI_BLUE, crossover.mono180degBtn.image.color);
        Assert.Equal(new byte[] { 36, 4, 0, 0, 200 }, unit.Param(36, 4, 0));
        Assert.Equal(new byte[] { 38, 4, 0, 1 }, unit.Param(38, 4, 0));
    }

    [Fact]
    public void AllPassPanelShowsFromToolsAndItsBandsReachTheUnit()
    {
        using var app = Usb();
        ProcessorUnit unit = Online();
        App.Run(1);
        ShowOutputEQ();
        OutputAllPassModifier apf = App.Find<OutputAllPassModifier>("OutputPanel/AllPass");
        HeaderPanel header = App.Find<HeaderPanel>();
        Assert.False(apf.gameObject.activeSelf);
        Assert.Equal(new[] { 0.7f, 0.7f }, apf.QSlidersLeft.Select(q => q.value)); // showing the channel changes and sends nothing
        Assert.DoesNotContain(unit.Received, p => p[0] == 41);

        // The Tools entry shows the panel, sets ApfEnabled on the unit and changes its own text to
        // 'Disable All Pass Filter Settings'; that entry hides the panel again and clears the
        // flag.
        App.Pick(header.ToolsDropdown, "Enable All Pass Filter Settings");
        App.Run();
        Assert.True(apf.gameObject.activeSelf);
        Assert.True(unit.ApfEnabled);
        Assert.Contains(header.ToolsDropdown.options, o => o.text == "Disable All Pass Filter Settings");

        // Slider 0.5 gives 632 Hz, sent with the high byte first. Q 2.0 is sent as 20, ten per
        // unit, and order index 1 is sent as 1.
        apf.APFOnBtn.onClick.Invoke();
        apf.freqSlidersLeft[0].value = 0.5f;
        apf.QSlidersRight[1].value = 2f;
        apf.orderDropdownsLeft[1].value = 1;
        App.Run();
        Assert.Equal(StaticVars.UI_BLUE, apf.APFOnBtn.image.color);
        Assert.Equal("632 Hz", apf.freqTextsLeft[0].text);
        Assert.Equal("2.0", apf.QTextsRight[1].text);
        Assert.Equal(new byte[] { 39, 0, 1 }, unit.Param(39, 0));
        Assert.Equal(new byte[] { 40, 0, 0, 0, 632 >> 8, 632 & 0xFF }, unit.Param(40, 0, 0));
        Assert.Equal(new byte[] { 41, 0, 1, 1, 20 }, unit.Param(41, 0, 3));
        Assert.Equal(new byte[] { 42, 0, 0, 1, 1 }, unit.Param(42, 0, 1));

        App.Pick(header.ToolsDropdown, "Disable All Pass Filter Settings");
        App.Run();
        Assert.False(apf.gameObject.activeSelf);
        Assert.False(unit.ApfEnabled);
        Assert.Empty(Player.Exceptions);
    }
}
