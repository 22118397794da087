namespace tabletka.Core;

/// <summary>Locale keys of the sensor interval selector and the modules and relay settings pages.</summary>
public static class LocKey
{
    public const string HW_UPDATE = nameof(HW_UPDATE);
    public const string o_1_s = nameof(o_1_s);
    public const string o_2_s = nameof(o_2_s);
    public const string _5_s = nameof(_5_s);
    public const string GLOBAL_ADD_LIST_ADD = nameof(GLOBAL_ADD_LIST_ADD);
    public const string GLOBAL_ADD_LIST_REMOVE = nameof(GLOBAL_ADD_LIST_REMOVE);
    public const string GLOBAL_RESTART_SCENE = nameof(GLOBAL_RESTART_SCENE);
    public const string GLOBAL_SEND_DIAG = nameof(GLOBAL_SEND_DIAG);
    public const string GLOBAL_EXIT = nameof(GLOBAL_EXIT);
    public const string RELAY_CONNECT = nameof(RELAY_CONNECT);
    public const string RELAY_PAIRING_HINT = nameof(RELAY_PAIRING_HINT);
    public const string RELAY_DEVICE_ID = nameof(RELAY_DEVICE_ID);
    public const string RELAY_URL = nameof(RELAY_URL);
    public const string RELAY_WS_URL = nameof(RELAY_WS_URL);
    public const string RELAY_PAIR_INLINE = nameof(RELAY_PAIR_INLINE);
    public const string RELAY_SAVE_CONNECT = nameof(RELAY_SAVE_CONNECT);
    public const string RELAY_UNPAIR = nameof(RELAY_UNPAIR);
    public const string RELAY_PUBLISH_STATE = nameof(RELAY_PUBLISH_STATE);
    public const string RELAY_PCAPP_TITLE = nameof(RELAY_PCAPP_TITLE);
    public const string RELAY_PCAPP_TIP = nameof(RELAY_PCAPP_TIP);
}
