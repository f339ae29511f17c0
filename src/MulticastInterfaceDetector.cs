using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

public static class MulticastInterfaceDetector
{
    // Linux hands a socket bound to the wildcard the datagrams of every group joined on the host,
    // on any adapter and by any socket, while IP_MULTICAST_ALL is on, as it is by default. Among
    // sockets that share the port through SO_REUSEPORT, which ReuseAddress also sets there, it
    // can hand a datagram to one of them alone, whatever adapter that one joined on.
    private const int IPPROTO_IP = 0;
    private const int IP_MULTICAST_ALL = 49;
    private const int SOL_SOCKET = 1;
    private const int SO_REUSEPORT = 15;

    [DllImport("libc", SetLastError = true)]
    private static extern int setsockopt(int socket, int level, int optionName, ref int optionValue, int optionLength);

    /// <summary>
    /// Detects the network interface that receives multicast traffic.
    /// </summary>
    /// <param name="multicastAddress">The multicast IP address to listen for (e.g., 224.1.1.2).</param>
    /// <param name="port">The UDP port to listen for (e.g., 1234).</param>
    /// <param name="timeoutMs">Timeout in milliseconds for waiting for multicast packets.</param>
    /// <returns>The detected network interface, or null if none found.</returns>
    public static NetworkInterface DetectInterface(string multicastAddress, int port, int timeoutMs = 2000)
    {
        // Throws on a malformed address before any adapter is probed, so bad input fails fast
        // rather than returning null.
        IPAddress mcastIp = IPAddress.Parse(multicastAddress);
        foreach (NetworkInterface netIf in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (netIf.OperationalStatus != OperationalStatus.Up)
                continue;

            IPInterfaceProperties ipProps = netIf.GetIPProperties();
            foreach (UnicastIPAddressInformation addr in ipProps.UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                using (UdpClient udpClient = new UdpClient())
                {
                    try
                    {
                        // Reuse lets the same port be bound once per adapter probe, and alongside
                        // the player's own socket, without an address-in-use error.
                        udpClient.ExclusiveAddressUse = false;
                        udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        {
                            int off = 0;
                            setsockopt((int)udpClient.Client.Handle, IPPROTO_IP, IP_MULTICAST_ALL, ref off, sizeof(int));
                            setsockopt((int)udpClient.Client.Handle, SOL_SOCKET, SO_REUSEPORT, ref off, sizeof(int));
                        }
                        udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                        // Joining through this adapter's own IPv4 address, with IP_MULTICAST_ALL and
                        // SO_REUSEPORT off on Linux before the bind, is what ties any received
                        // packet to this interface.
                        udpClient.JoinMulticastGroup(mcastIp, addr.Address);
                        // Receive blocks at most this long, so a silent adapter costs one timeout
                        // per IPv4 address before the next is tried.
                        udpClient.Client.ReceiveTimeout = timeoutMs;

                        IPEndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = udpClient.Receive(ref remoteEp);
                        if (data != null && data.Length > 0)
                        {
                            return netIf;
                        }
                    }
                    catch (SocketException)
                    {
                        // Could not join or receive on this interface; try next
                        continue;
                    }
                }
            }
        }
        // Reached when no adapter is up or every probe timed out or failed.
        return null;
    }
}
