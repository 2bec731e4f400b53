using System.Collections.Generic;

/// <summary>
/// One preset slot: a copy of every input and output channel and the pair linking.
/// init sizes the channel lists for the largest product, so one slot fits every device.
/// </summary>
[System.Serializable]
public class Memory {

    public const int cMaxMemoryPresets = 4;
    public const int cMaxChannels = 10;

    public List<InputChannel> inputChannelMemories = new List<InputChannel>();
    public List<OutputChannel> outputChannelMemories = new List<OutputChannel>();
    public ChLinking chLinking = new ChLinking();

    public void init() {
        inputChannelMemories.Clear();
        outputChannelMemories.Clear();
        for (int i = 0; i < cMaxChannels; i++) {
            inputChannelMemories.Add(new InputChannel());
            outputChannelMemories.Add(new OutputChannel());
        }
        chLinking = new ChLinking();
    }
}
