using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using GD_VideoPlayer.gst_player;
using GDVideoUtilities;

namespace GDVideoPlayerCommon
{
    public class ConnectionManager
    {
        private readonly object clientLock = new object();
        private UdpClient udpClient;

        /// <summary>
        /// The Recordings folder inside the gdPlayer folder of the user's Documents folder,
        /// created on first use.
        /// </summary>
        public static string GetRecordingsPath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "gdPlayer", "Recordings");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public string Address { get; set; } = "224.1.1.2";
        public int Port { get; set; } = 1234;

        /// <summary>
        /// Reads the lines address=&lt;multicast group&gt; and port=&lt;UDP port&gt; of a .vpc
        /// file; other lines are ignored.
        /// </summary>
        public void LoadVpcFile(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                if (pair.Length != 2)
                {
                    continue;
                }
                switch (pair[0].Trim().ToLowerInvariant())
                {
                    case "address":
                        Address = pair[1].Trim();
                        break;
                    case "port":
                        Port = int.Parse(pair[1].Trim());
                        break;
                }
            }
        }

        /// <summary>
        /// Closes the previous socket, then on a background thread joins the group on the
        /// adapter that receives it (the default adapter when none is detected) and hands every
        /// datagram to the control.
        /// </summary>
        public void Connect(VideoControl videoControl)
        {
            lock (clientLock)
            {
                udpClient?.Close();
                udpClient = null;
            }
            new Thread(() => Receive(videoControl)) { IsBackground = true, Name = "MulticastReceiver" }.Start();
        }

        private void Receive(VideoControl videoControl)
        {
            UdpClient client = null;
            try
            {
                NetworkInterface netIf = MulticastInterfaceDetector.DetectInterface(Address, Port);
                IPAddress localAddress = netIf?.GetIPProperties().UnicastAddresses
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);

                client = new UdpClient();
                client.ExclusiveAddressUse = false;
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
                if (localAddress != null)
                {
                    client.JoinMulticastGroup(IPAddress.Parse(Address), localAddress);
                }
                else
                {
                    client.JoinMulticastGroup(IPAddress.Parse(Address));
                }
                lock (clientLock)
                {
                    udpClient?.Close();
                    udpClient = client;
                }
                Dbg.WriteLine("[CONN] joined " + Address + ":" + Port + " on " + (netIf == null ? "the default adapter" : netIf.Name));

                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    byte[] datagram = client.Receive(ref remote);
                    // A push that fails, as one may while the control swaps its pipeline, drops
                    // that datagram alone; only the socket ends the loop.
                    try
                    {
                        videoControl.PushBuffer(datagram);
                    }
                    catch (Exception ex)
                    {
                        Dbg.WriteLine("[CONN] datagram dropped: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                client?.Close();
                Dbg.WriteLine("[CONN] receive ended: " + ex.Message);
            }
        }
    }
}
