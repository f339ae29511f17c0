using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

public static class MulticastInterfaceDetector
{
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
                        udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                        // Joining through this adapter's own IPv4 address is what ties any
                        // received packet to this interface.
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
