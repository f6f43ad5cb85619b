namespace AlbeNor.Windows.Shell;

/// <summary><c>WM_DEVICECHANGE</c> with a device arrival, removal or device-node change event
/// is the signal to count the volumes again.</summary>
public static class DeviceChange
{
    public const int WmDeviceChange = 0x0219;

    private const int DbtDeviceArrival = 0x8000;
    private const int DbtDeviceRemoveComplete = 0x8004;
    private const int DbtDevNodesChanged = 0x0007;

    /// <summary>A `WM_DEVICECHANGE` message with a device event: count the volumes again.</summary>
    public static bool IsVolumeChange(int message, long wParam) =>
        message == WmDeviceChange
        && (wParam == DbtDevNodesChanged || wParam == DbtDeviceArrival || wParam == DbtDeviceRemoveComplete);
}
