/*
 * Claims one of 16 numbered instance slots for this process. A slot is held through an exclusive
 * lock file together with a TCP listener on port 5556 at loopback address 127.0.0.N. Both stay
 * held until Dispose, and Address always matches the slot's listener address.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace DorleRio.VirtualPlc.Host;

internal sealed class InstanceLease : IDisposable
{
    private readonly FileStream lease;
    public int Number { get; }
    public TcpListener FixedListener { get; }
    public IPAddress Address => IPAddress.Parse("127.0.0." + Number.ToString(CultureInfo.InvariantCulture));
    public static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleRio", "PLC Studio", "VirtualPlc");

    private InstanceLease(int number, FileStream stream, TcpListener listener)
    {
        Number = number;
        lease = stream;
        FixedListener = listener;
    }

    public static InstanceLease Acquire()
    {
        var root = Path.Combine(DataRoot, "Leases");
        Directory.CreateDirectory(root);
        // Slots are tried in order, and the first one where both the lock and the listener succeed
        // wins. For example, if slot 1's file is held elsewhere, its IOException moves the search
        // on to slot 2.
        for (var number = 1; number <= 16; number++)
        {
            FileStream? stream = null;
            TcpListener? listener = null;
            try
            {
                // FileShare.None makes this open throw IOException while another process holds the
                // file open.
                stream = new(Path.Combine(root, number.ToString(CultureInfo.InvariantCulture) + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // ExclusiveAddressUse keeps other sockets from binding the same address and port.
                listener = new(IPAddress.Parse("127.0.0." + number.ToString(CultureInfo.InvariantCulture)), 5556) { ExclusiveAddressUse = true };
                listener.Start();
                return new(number, stream, listener);
            }
            catch (Exception ex) when (ex is IOException or SocketException)
            {
                // Undoes a partial claim, such as a lock obtained when the listener then fails, so
                // the slot is not left held.
                listener?.Stop();
                stream?.Dispose();
            }
        }

        // Reached only when all 16 slots failed.
        throw new IOException("已达到 16 个虚拟 PLC 实例上限。");
    }

    public void Dispose()
    {
        FixedListener.Stop();
        lease.Dispose();
    }
}
