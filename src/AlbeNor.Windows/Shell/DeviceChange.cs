namespace AlbeNor.Windows.Shell;

/// <summary><c>WM_DEVICECHANGE</c> с событием подключения, отключения устройства или изменения узлов
/// устройств — сигнал пересчитать набор томов.</summary>
public static class DeviceChange
{
    public const int WmDeviceChange = 0x0219;

    private const int DbtDeviceArrival = 0x8000;
    private const int DbtDeviceRemoveComplete = 0x8004;
    private const int DbtDevNodesChanged = 0x0007;

    /// <summary>Сообщение `WM_DEVICECHANGE` с событием устройства — пересчитать тома.</summary>
    public static bool IsVolumeChange(int message, long wParam) =>
        message == WmDeviceChange
        && (wParam == DbtDevNodesChanged || wParam == DbtDeviceArrival || wParam == DbtDeviceRemoveComplete);
}
