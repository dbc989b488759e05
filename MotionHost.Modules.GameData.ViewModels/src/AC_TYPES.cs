namespace MotionHost.Modules.GameData.ViewModels;

/// <summary>
/// Matches shared memory status codes; the numbers must not change.
/// </summary>
public enum AC_MEMORY_STATUS
{
    DISCONNECTED = 0, /* app not started, not connected to AC */
    CONNECTING = 1, /* app started, trying to connect to AC */
    CONNECTED = 2 /* connected to AC */
}

/// <summary>
/// The game's state in the graphics map. Only OFF's value (0, the default) is implied by the code;
/// the others follow in the order AssettoCorsa.StatusNameLookup lists them.
/// </summary>
public enum AC_STATUS
{
    AC_OFF = 0,
    AC_LIVE = 1,
    AC_PAUSE = 2,
    AC_REPLAY = 3
}

public enum AC_FLAG_TYPE
{
    AC_NO_FLAG = 0,
    AC_BLUE_FLAG = 1,
    AC_YELLOW_FLAG = 2,
    AC_BLACK_FLAG = 3,
    AC_WHITE_FLAG = 4,
    AC_CHECKERED_FLAG = 5,
    AC_PENALTY_FLAG = 6
}
