namespace DorleRio.PlcStudio.Application.Contracts;

/// <summary>
/// Ethernet channel mode numbers as the virtual CPU reads them from D7031–D7037: 0 off,
/// 1 programming port, 2 Modbus TCP master, 3 Modbus TCP slave, 4 host protocol (MC),
/// 5 RS2 master, 6 RS2 slave. Masters connect out; the other open modes listen.
/// </summary>
public static class VirtualPlcChannelModes
{
    public static bool IsClient(int mode) => mode is 2 or 5;

    public static bool IsListener(int mode) => mode is 1 or 3 or 4 or 6;

    /// <summary>
    /// The port a channel uses when its port register is 0, the same table as the engine's.
    /// For example, channel 2 as Modbus TCP slave listens on 5001.
    /// </summary>
    public static int DefaultPort(int channel, int mode) => mode switch
    {
        1 => 5551,
        2 => 502,
        3 => 4999 + channel,
        4 => 6550 + channel,
        5 => 7999 + channel,
        6 => 6999 + channel,
        _ => 0
    };
}
