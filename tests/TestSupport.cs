using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GD_VideoPlayer.gst_player;

namespace GD_VideoPlayer.Tests
{
    /// <summary>
    /// Keeps the user's pipeline.cfg: saved before each test and put back after it. Mono reads
    /// HOME once at start, so the tests use the real gdPlayer folder.
    /// </summary>
    public abstract class PlayerTest : IDisposable
    {
        protected static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "gdPlayer", "pipeline.cfg");
        private readonly string savedConfig = File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : null;

        protected PlayerTest()
        {
            // Each test starts from the default pipeline.
            File.Delete(ConfigPath);
        }

        public virtual void Dispose()
        {
            if (savedConfig != null)
            {
                File.WriteAllText(ConfigPath, savedConfig);
            }
            else
            {
                File.Delete(ConfigPath);
            }
        }

        /// <summary>
        /// Stops the control's pipeline before the control's window goes away.
        /// </summary>
        protected static void Close(VideoControl videoControl)
        {
            videoControl.SetPipelineState(Gst.State.Null);
            videoControl.Dispose();
        }

        protected static string Snapshot(VideoControl videoControl, double lat = 0, double lon = 0, double alt = 0)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            videoControl.TakeSnapshot(path, lat, lon, alt);
            return path;
        }

        protected static bool WaitFor(Func<bool> condition, int timeoutMs = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// A test stream: 320x240 H.264 in MPEG-TS over RTP, sent by gst-launch-1.0 to a multicast
    /// group inside the tests' network namespace.
    /// </summary>
    public sealed class Sender : IDisposable
    {
        private readonly Process process;

        public Sender(string group, int port, string udpsinkOptions = "auto-multicast=true", string pattern = "smpte", int kbitPerSecond = 2048)
        {
            process = Process.Start(new ProcessStartInfo("gst-launch-1.0",
                $"-q videotestsrc is-live=true pattern={pattern} ! video/x-raw,width=320,height=240,framerate=15/1 ! " +
                $"x264enc tune=zerolatency key-int-max=15 bitrate={kbitPerSecond} ! mpegtsmux ! rtpmp2tpay ! " +
                $"udpsink host={group} port={port} {udpsinkOptions}")
            { UseShellExecute = false });
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }
}
