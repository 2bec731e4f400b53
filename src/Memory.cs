using System.Collections.Generic;

/// <summary>
/// One preset slot: a copy of every input and output channel's parameters and the pair linking.
/// init sizes the channel lists for the largest product, so one slot fits every device.
/// </summary>
[System.Serializable]
public class Memory {

    public const int cMaxMemoryPresets = 4;
    public const int cMaxChannels = 10;

    public List<InputChannelMemory> inputChannelMemories = new List<InputChannelMemory>();
    public List<OutputChannelMemory> outputChannelMemories = new List<OutputChannelMemory>();
    public ChLinking chLinking = new ChLinking();

    public void init() {
        inputChannelMemories.Clear();
        outputChannelMemories.Clear();
        for (int i = 0; i < cMaxChannels; i++) {
            inputChannelMemories.Add(new InputChannelMemory());
            outputChannelMemories.Add(new OutputChannelMemory());
        }
        chLinking = new ChLinking();
    }
}
