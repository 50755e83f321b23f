/*
 * Describes a capture device by name and checks whether a microphone is a Bluetooth hands-free
 * endpoint. It looks first at the device's name, then at whether any connector in its topology
 * links to a device id containing BTHHFENUM.
 */
using NAudio.CoreAudioApi;

namespace MicPen.Audio;

public sealed record MicrophoneInfo(string Name)
{
    /// <summary>
    /// Bluetooth のハンズフリー (通話品質) のマイクか。null なら Windows の既定のマイク。
    /// 名前のマイクが見つからなければ、代わりに録る既定のマイクを見る。
    /// </summary>
    public static bool IsBluetoothHandsFree(string? microphoneName)
    {
        using var devices = new MMDeviceEnumerator();
        // Uses the same named-then-default lookup as AudioRecorder.Start, so the answer concerns
        // the device that would actually record; using disposes whichever one was opened.
        using var device = AudioRecorder.FindMicrophone(devices, microphoneName)
            ?? (devices.TryGetDefaultAudioEndpoint(DataFlow.Capture, Role.Console, out var fallback) ? fallback : null);
        return device is not null && IsHandsFree(device);
    }

    private static bool IsHandsFree(MMDevice device)
    {
        var name = device.FriendlyName;
        if (name.Contains("Hands-Free", StringComparison.OrdinalIgnoreCase) || name.Contains("ハンズフリー"))
            return true;
        // 名前で分からなくても、Bluetooth のハンズフリーは BTHHFENUM の下につながっている
        try
        {
            var topology = device.DeviceTopology;
            // The first connected connector that matches decides the result; unconnected
            // connectors are skipped.
            for (uint i = 0; i < topology.ConnectorCount; i++)
            {
                var connector = topology.GetConnector(i);
                if (connector.IsConnected
                    && connector.ConnectedToDeviceId.Contains("BTHHFENUM", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch (Exception)
        {
            // つながりを明かさない機器は、名前だけで決める
        }
        return false;
    }
}
