/*
 * Checks how a ConnectionManager, loaded from a VPC file or set directly, connects a VideoControl
 * to a multicast stream from a Sender and keeps frames flowing across pipeline swaps. It also
 * checks that MulticastInterfaceDetector picks the adapter that actually receives the group. Each
 * test uses its own group and port, so one test's sender cannot feed another test's player. Every
 * VideoControl is closed in a finally block while its Sender is still alive, because the using
 * block disposes the Sender only after that.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using GD_VideoPlayer.gst_player;
using GDVideoPlayerCommon;
using Xunit;

namespace GD_VideoPlayer.Tests
{
    public class ConnectionTests : PlayerTest
    {
        /// <summary>
        /// Each call gets a fresh GUID-named path in the temp folder, so parallel tests never read
        /// each other's file; the files are left in place.
        /// </summary>
        private static string WriteVpc(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".vpc");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ConnectShowsTheSendersFrameSize()
        {
            ConnectionManager connectionManager = new ConnectionManager();
            // Lower-case keys, one key=value pair per line, as a minimal VPC file.
            connectionManager.LoadVpcFile(WriteVpc("address=224.1.1.3\nport=5103\n"));
            using (new Sender("224.1.1.3", 5103))
            {
                VideoControl videoControl = new VideoControl();
                try
                {
                    connectionManager.Connect(videoControl);
                    // 320×240 is the size the Sender's stream arrives at; reaching it shows that
                    // decoded frames got through to the control.
                    Assert.True(WaitFor(() => videoControl._FrameWidth == 320 && videoControl._FrameHeight == 240));
                }
                finally
                {
                    // Closing here still runs when an assertion fails, so no pipeline outlives the
                    // test.
                    Close(videoControl);
                }
            }
        }

        [Fact]
        public void EveryReinitWhileConnectedGetsFramesIntoTheNewPipeline()
        {
            // At 8 Mbit/s datagrams arrive while each Reinit swaps the pipeline.
            ConnectionManager connectionManager = new ConnectionManager { Address = "224.1.1.7", Port = 5107 };
            using (new Sender("224.1.1.7", 5107, pattern: "snow", kbitPerSecond: 8000))
            {
                VideoControl videoControl = new VideoControl();
                try
                {
                    connectionManager.Connect(videoControl);
                    Assert.True(WaitFor(() => videoControl._FrameWidth == 320));
                    // Sixteen swaps give the race between arriving datagrams and the pipeline
                    // change many chances to drop frames.
                    for (int i = 0; i < 16; i++)
                    {
                        videoControl.Reinit();
                        // The lambda takes a new snapshot on every poll, so it only succeeds once
                        // a frame reaches the pipeline that Reinit built.
                        Assert.True(WaitFor(() => File.Exists(Snapshot(videoControl))), "no frame after Reinit " + (i + 1));
                    }
                }
                finally
                {
                    Close(videoControl);
                }
            }
        }

        [Fact]
        public void VpcFileSetsAddressAndPortAndTheDefaultsStayWithoutIt()
        {
            ConnectionManager connectionManager = new ConnectionManager();
            // These are the values a ConnectionManager has before any VPC file is read.
            Assert.Equal("224.1.1.2", connectionManager.Address);
            Assert.Equal(1234, connectionManager.Port);

            // A line starting with # is skipped, the key matches regardless of case ("Address"
            // here, "address" elsewhere), and spaces around both key and value are trimmed.
            connectionManager.LoadVpcFile(WriteVpc("# link\n Address = 239.0.0.9 \nport=6000\n"));
            Assert.Equal("239.0.0.9", connectionManager.Address);
            Assert.Equal(6000, connectionManager.Port);
        }

        [Fact]
        public void DetectorReturnsTheAdapterThePacketsArriveOn()
        {
            // Sent out of gdv1 without loopback, the packets arrive on gdv0 alone; gdv1 is probed
            // first and times out.
            using (new Sender("224.1.1.4", 5104, "auto-multicast=false loop=false multicast-iface=gdv1"))
            {
                NetworkInterface netIf = MulticastInterfaceDetector.DetectInterface("224.1.1.4", 5104, 1000);
                // The ?. turns a null result into a failed equality check rather than a
                // NullReferenceException.
                Assert.Equal("gdv0", netIf?.Name);

                // A socket that joined the group on gdv0, as the player's own does, lets the packets
                // into the host there; the probe joined on gdv1 must not take them.
                using (UdpClient player = new UdpClient())
                {
                    // Address reuse lets this socket and the detector's probe bind port 5104 at
                    // the same time.
                    player.ExclusiveAddressUse = false;
                    player.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    player.Client.Bind(new IPEndPoint(IPAddress.Any, 5104));
                    player.JoinMulticastGroup(IPAddress.Parse("224.1.1.4"), IPAddress.Parse("10.77.0.1"));
                    Assert.Equal("gdv0", MulticastInterfaceDetector.DetectInterface("224.1.1.4", 5104, 1000)?.Name);
                }
            }
        }

        [Fact]
        public void DetectorReturnsNullWhenNothingIsSentAndThrowsOnABadAddress()
        {
            Assert.Null(MulticastInterfaceDetector.DetectInterface("224.1.1.5", 5105, 300));
            // A group address that cannot be parsed fails at once with a FormatException instead
            // of returning null.
            Assert.Throws<FormatException>(() => MulticastInterfaceDetector.DetectInterface("224.1.1.x", 5105, 300));
        }
    }
}
