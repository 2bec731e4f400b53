/// <summary>
/// EQ and PEQ commands of the DSP protocol (first payload byte). Numbers missing here belong to
/// commands sent as literals or as StaticVars.CMD_WRITE_ constants.
/// </summary>
public enum CmdType : byte {
    CmdType_setEQGain = 4,
    CmdType_setEQGains = 5,
    CmdType_setEQFlat = 6,
    CmdType_setEQBypass = 7,
    CmdType_setEQType = 8,
    CmdType_setPEQGain = 9,
    CmdType_setPEQGains = 12,
    CmdType_setPEQFreq = 17,
    CmdType_setPEQFreqBlock = 20,
    CmdType_setPEQQFilter = 21,
    CmdType_setPEQQFilterBlock = 22
}
