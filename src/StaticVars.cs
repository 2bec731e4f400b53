using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Constants shared by the screens: UI colours, EQ link states, level limits, timeouts, product
/// names, channel-linking indices, ADS Maestro routing codes and the write command bytes.
/// </summary>
public static class StaticVars {

    // UI colours
    public static readonly Color UI_BLUE = new Color(0f, 0.48f, 0.8f, 1f);
    public static readonly Color UI_DARK = new Color(0.16f, 0.16f, 0.16f, 1f);
    public static readonly Color UI_GRAY = new Color(0.45f, 0.45f, 0.45f, 1f);

    /// <summary>
    /// EQ link states, the same numbers as OutputChannel.EQLinkStates. NO edits the left (odd)
    /// side, YES edits both sides together, RIGHT (also LEFTRIGHT, the separate-sides view) edits
    /// the right (even) side.
    /// </summary>
    public const byte EQ_LINK_NO = (byte)OutputChannel.EQLinkStates.Link_Off;
    public const byte EQ_LINK_YES = (byte)OutputChannel.EQLinkStates.Link_On;
    public const byte EQ_LINK_RIGHT = (byte)OutputChannel.EQLinkStates.Link_Even;
    public const byte EQ_LINK_LEFTRIGHT = (byte)OutputChannel.EQLinkStates.Link_Even;

    public const EQObject.equalizerType EQ_IS_PEQ_BAND = EQObject.equalizerType.eq_10_peq_bands;
    /// <summary>
    /// Bands of the parametric EQ and of the graphic EQ.
    /// </summary>
    public const int PEQ_PARAMS = 10;
    public const int EQ_PARAMS_IN_PRESET = 30;

    /// <summary>
    /// Output level range in dB. MIN is the top of the range (no attenuation) and MAX the bottom.
    /// </summary>
    public const float OUTCH_LEVEL_MIN = 0f;
    public const float OUTCH_LEVEL_MAX = -60f;
    public const float ARROW_LEVEL_CHANGE = 0.5f;

    /// <summary>
    /// Seconds a value must stay unchanged before it is sent again.
    /// </summary>
    public const float TIMEOUT_WAIT_UNTIL_RETRY_VALUE = 0.5f;
    /// <summary>
    /// Seconds after a user level change during which levels reported by the hardware are ignored.
    /// </summary>
    public const float SUMMING_IGNORE_LEVEL_FROM_HW_TIMEOUT = 2f;

    /// <summary>
    /// Product names as in config.json, and DM_608's index in its device list.
    /// </summary>
    public const string DM_810 = "DM-810";
    public const string DM_608 = "DM-608";
    public const byte DEVICE_DM_608 = 4;

    /// <summary>
    /// Channel-pair indices sent with CMD_WRITE_CHANNEL_LINKING. linkTo of LINK_TO_NONE means the
    /// channel has no partner.
    /// </summary>
    public const byte LINK_12_34_INDEX = 0;
    public const byte LINK_56_78_INDEX = 1;
    public const byte LINK_9_10_INDEX = 2;
    public const byte LINK_34_56_INDEX = 3;
    public const byte LINK_7_8_INDEX = 4;
    public const int LINK_TO_NONE = -1;

    /// <summary>
    /// Steps of the copy sequence that runs when a pair is linked; they must run from 0 without gaps.
    /// </summary>
    public const int LINK_PARAM_LEVEL = 0;
    public const int LINK_PARAM_INVERT_LEFT = 1;
    public const int LINK_PARAM_INVERT_RIGHT = 2;
    public const int LINK_PARAM_MONO = 3;
    public const int LINK_PARAM_SUMMING = 4;
    public const int LINK_PARAM_ACR3 = 5;
    public const int LINK_PARAM_MUTE = 6;
    public const int LINK_PARAM_ACC_THRES = 7;
    public const int LINK_PARAM_ACC_GAIN = 8;
    public const int LINK_PARAM_ACC_BYPASS = 9;
    public const int LINK_PARAM_DELAY_LEFT = 10;
    public const int LINK_PARAM_DELAY_RIGHT = 11;
    public const int LINK_PARAM_XOVER_LOFREQ = 12;
    public const int LINK_PARAM_XOVER_HIFREQ = 13;
    public const int LINK_PARAM_XOVER_SLOPES = 14;
    public const int LINK_PARAM_APF_ON = 15;
    public const int LINK_PARAM_APF_LF_FREQ = 16;
    public const int LINK_PARAM_APF_RF_FREQ = 17;
    public const int LINK_PARAM_APF_LB_FREQ = 18;
    public const int LINK_PARAM_APF_RB_FREQ = 19;
    public const int LINK_PARAM_APF_LF_Q = 20;
    public const int LINK_PARAM_APF_RF_Q = 21;
    public const int LINK_PARAM_APF_LB_Q = 22;
    public const int LINK_PARAM_APF_RB_Q = 23;
    public const int LINK_PARAM_APF_LF_ORDER = 24;
    public const int LINK_PARAM_APF_RF_ORDER = 25;
    public const int LINK_PARAM_APF_LB_ORDER = 26;
    public const int LINK_PARAM_APF_RB_ORDER = 27;
    public const int LINK_PARAM_EQ_LEFT = 28;
    public const int LINK_PARAM_EQ_RIGHT = 29;
    public const int LINK_PARAM_EQ_LINKSTATE = 30;
    public const int LINK_PARAM_PEQ_LEFT = 31;
    public const int LINK_PARAM_PEQ_RIGHT = 32;
    public const int LINK_PARAM_PEQ_LINKSTATE = 33;

    /// <summary>
    /// ADS Maestro routing dropdown entries, in the order of the dropdown list.
    /// </summary>
    public const byte ADS_OUT_CHANNEL_NOT_USED = 0;
    public const byte ADS_OUT_FL_FRONT_FULL_RANGE = 1;
    public const byte ADS_OUT_FR_FRONT_FULL_RANGE = 2;
    public const byte ADS_OUT_FL_FRONT_TWEETER = 3;
    public const byte ADS_OUT_FRONT_RIGHT_TWEETER = 4;
    public const byte ADS_OUT_FRONT_LEFT_MID = 5;
    public const byte ADS_OUT_FR_FRONT_MID = 6;
    public const byte ADS_OUT_FL_FRONT_MID_HI = 7;
    public const byte ADS_OUT_FR_FRONT_MID_HI = 8;
    public const byte ADS_OUT_FRONT_LEFT_WOOFER = 9;
    public const byte ADS_OUT_FRONT_RIGHT_WOOFER = 10;
    public const byte ADS_OUT_REAR_LEFT_FULL_RANGE = 11;
    public const byte ADS_OUT_REAR_RIGHT_FULL_RANGE = 12;
    public const byte ADS_OUT_REAR_LEFT_TWEETER = 13;
    public const byte ADS_OUT_REAR_RIGHT_TWEETER = 14;
    public const byte ADS_OUT_REAR_LEFT_WOOFER = 15;
    public const byte ADS_OUT_REAR_RIGHT_WOOFER = 16;
    public const byte ADS_OUT_CENTER_FULL_RANGE = 17;
    public const byte ADS_OUT_CENTER_TWEETER = 18;
    public const byte ADS_OUT_CENTER_WOOFER = 19;
    public const byte ADS_OUT_SUW_WOOFER = 20;
    public const byte ADS_OUT_LEFT_SUW_WOOFER = 21;
    public const byte ADS_OUT_RIGHT_SUW_WOOFER = 22;

    /// <summary>
    /// ADS Maestro routing codes sent to the hardware: high nibble the position (1 front left,
    /// 2 front right, 3 rear left, 4 rear right, 5 centre, 6 sub), low nibble the driver
    /// (0 full range, 1 tweeter, 2 mid, 3 mid-hi, 4 woofer).
    /// </summary>
    public const byte ADS_ROUTE_CHANNEL_NOT_USED = 0x00;
    public const byte ADS_ROUTE_FL_FRONT_FULL_RANGE = 0x10;
    public const byte ADS_ROUTE_FL_FRONT_TWEETER = 0x11;
    public const byte ADS_ROUTE_FL_FRONT_MID = 0x12;
    public const byte ADS_ROUTE_FL_FRONT_MID_HI = 0x13;
    public const byte ADS_ROUTE_FL_FRONT_WOOFER = 0x14;
    public const byte ADS_ROUTE_FR_FRONT_FULL_RANGE = 0x20;
    public const byte ADS_ROUTE_FR_FRONT_TWEETER = 0x21;
    public const byte ADS_ROUTE_FR_FRONT_MID = 0x22;
    public const byte ADS_ROUTE_FR_FRONT_MID_HI = 0x23;
    public const byte ADS_ROUTE_FR_FRONT_WOOFER = 0x24;
    public const byte ADS_ROUTE_RL_FRONT_FULL_RANGE = 0x30;
    public const byte ADS_ROUTE_RL_FRONT_TWEETER = 0x31;
    public const byte ADS_ROUTE_RL_FRONT_WOOFER = 0x34;
    public const byte ADS_ROUTE_RR_FRONT_FULL_RANGE = 0x40;
    public const byte ADS_ROUTE_RR_FRONT_TWEETER = 0x41;
    public const byte ADS_ROUTE_RR_FRONT_WOOFER = 0x44;
    public const byte ADS_ROUTE_CENTER_FRONT_FULL_RANGE = 0x50;
    public const byte ADS_ROUTE_CENTER_FRONT_TWEETER = 0x51;
    public const byte ADS_ROUTE_CENTER_FRONT_WOOFER = 0x54;
    public const byte ADS_ROUTE_SUB_WOOFER = 0x60;
    public const byte ADS_ROUTE_LEFT_SUB_WOOFER = 0x61;
    public const byte ADS_ROUTE_RIGHT_SUB_WOOFER = 0x62;
    public const byte ADS_ROUTE_UNDEFINED = 0xFF;

    /// <summary>
    /// Write command bytes of the summing block, linking and ADS routing (the full table is in
    /// the command enums' comments).
    /// </summary>
    public const byte CMD_WRITE_SUMMING_OUT_GAIN = 24;
    public const byte CMD_WRITE_SUMMING_MUTE_LEFTRIGHT = 25;
    public const byte CMD_WRITE_SUMMING_OUT_CONTROL = 26;
    public const byte CMD_WRITE_SUMMING_MONO = 27;
    public const byte CMD_WRITE_OUT_CH_SUMMING = 28;
    public const byte CMD_WRITE_CHANNEL_LINKING = 29;
    public const byte CMD_WRITE_ADS_MAESTRO_OUTPUT_ROUTING = 32;

    /// <summary>
    /// Bluetooth modules are listed only when the second character of their advertised name is
    /// one of these product scan codes.
    /// </summary>
    public static readonly Dictionary<string, char> ScanCode = new Dictionary<string, char> {
        { "DM-46", 'A' },
        { "DM-68", 'B' },
        { DM_810, 'C' },
        { "DM-810 ADS", 'D' },
        { DM_608, 'E' }
    };

    /// <summary>
    /// Keeps only letters, digits, '_' and '.', so the result can be used in a file name.
    /// </summary>
    public static string RemoveSpecialCharacters(string str) {
        if (str == null) {
            return "";
        }
        return Regex.Replace(str, "[^a-zA-Z0-9_.]+", "");
    }
}
