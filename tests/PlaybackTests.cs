/*
 * Tests VideoControl playback using local live videotestsrc pipelines, each ending in an appsink
 * named appsink. The frame size the control reports shows that frames arrive. Snapshots are
 * checked by pixel colour, by byte equality or by whether the file exists. The pipeline comes from
 * the config file at ConfigPath when the control is built or when Reinit runs without an argument,
 * and from the string when Reinit is given one. Recording uses a multicast Sender and
 * ConnectionManager, as in the connection tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GD_VideoPlayer.gst_player;
using GDVideoPlayerCommon;
using Xunit;

namespace GD_VideoPlayer.Tests
{
    public class PlaybackTests : PlayerTest
    {
        // R=200, G=100, B=50 in videotestsrc's ARGB.
        private const string SolidColour = "videotestsrc is-live=true pattern=solid-color foreground-color=0xFFC86432 ! video/x-raw, width=64, height=48, format={0} ! appsink name=appsink";

        /// <summary>
        /// The default "ball" pattern moves, so frames taken at different times differ, which the
        /// paused test relies on.
        /// </summary>
        private static string Pipeline(int width, int height, string pattern = "ball")
        {
            return $"videotestsrc is-live=true pattern={pattern} ! video/x-raw, width={width}, height={height}, format=BGRA ! appsink name=appsink";
        }

        private static bool WaitForSize(VideoControl videoControl, int width, int height)
        {
            return WaitFor(() => videoControl._FrameWidth == width && videoControl._FrameHeight == height);
        }

        /// <summary>
        /// Three pixels are checked: two opposite corners and one inside point. Each channel must
        /// lie within ±tolerance, e.g. tolerance 4 accepts R from 196 to 204.
        /// </summary>
        private static void AssertSolidColour(string path, int tolerance)
        {
            using (Bitmap bitmap = new Bitmap(path))
            {
                Assert.Equal(new Size(64, 48), bitmap.Size);
                foreach (Point p in new[] { new Point(0, 0), new Point(33, 25), new Point(63, 47) })
                {
                    Color c = bitmap.GetPixel(p.X, p.Y);
                    Assert.InRange(c.R, 200 - tolerance, 200 + tolerance);
                    Assert.InRange(c.G, 100 - tolerance, 100 + tolerance);
                    Assert.InRange(c.B, 50 - tolerance, 50 + tolerance);
                }
            }
        }

        /// <summary>
        /// BGRA and RGBA must match exactly; I420 and NV12 pass through YUV with shared chroma, so
        /// each channel may drift by 4.
        /// </summary>
        [Theory]
        [InlineData("BGRA", 0)]
        [InlineData("RGBA", 0)]
        [InlineData("I420", 4)]
        [InlineData("NV12", 4)]
        public void SnapshotConvertsTheFrameToItsColours(string format, int tolerance)
        {
            VideoControl videoControl = new VideoControl();
            try
            {
                videoControl.Reinit(string.Format(SolidColour, format));
                Assert.True(WaitForSize(videoControl, 64, 48));
                AssertSolidColour(Snapshot(videoControl), tolerance);
            }
            finally
            {
                Close(videoControl);
            }
        }

        [Fact]
        public void SnapshotWithAPositionIsGeotaggedAndSaved()
        {
            VideoControl videoControl = new VideoControl();
            try
            {
                videoControl.Reinit(string.Format(SolidColour, "BGRA"));
                Assert.True(WaitForSize(videoControl, 64, 48));
                // The geotagged image is saved as a JPEG, the format that carries the tags, so the
                // colours move a little.
                string png = Snapshot(videoControl, 47.397742, -8.545594, 488.5);
                // With a position the returned .png path stays empty; the image lands next to it
                // as .jpg, and JPEG compression needs tolerance 8.
                Assert.False(File.Exists(png));
                AssertSolidColour(Path.ChangeExtension(png, ".jpg"), 8);
            }
            finally
            {
                Close(videoControl);
            }
        }

        [Fact]
        public void ConfigIsWrittenWhenMissingOrEmptyUsedAsWrittenReloadedAndSwapped()
        {
            // With no config present, building a control writes the default pipeline, which
            // receives MP2T over RTP into the appsink.
            Close(new VideoControl());
            string written = File.ReadAllText(ConfigPath);
            Assert.Contains("encoding-name=MP2T", written);
            Assert.Contains("appsink name=appsink", written);

            // An empty file counts as missing and is rewritten with exactly the same default text.
            File.WriteAllText(ConfigPath, "");
            Close(new VideoControl());
            Assert.Equal(written, File.ReadAllText(ConfigPath));

            // A non-empty file is used unchanged: its 96×64 pipeline is the one that plays.
            File.WriteAllText(ConfigPath, Pipeline(96, 64));
            VideoControl videoControl = new VideoControl();
            try
            {
                Assert.True(WaitForSize(videoControl, 96, 64));
                File.WriteAllText(ConfigPath, Pipeline(80, 60));
                // Without an argument, Reinit reads the file again and picks up the 80×60 edit.
                videoControl.Reinit();
                Assert.True(WaitForSize(videoControl, 80, 60));
                videoControl.Reinit(Pipeline(64, 48));
                Assert.True(WaitForSize(videoControl, 64, 48));
            }
            finally
            {
                Close(videoControl);
            }
        }

        [Fact]
        public void PausedHoldsTheFrameAndPlayingMovesOn()
        {
            VideoControl videoControl = new VideoControl();
            try
            {
                videoControl.Reinit(Pipeline(64, 48));
                Assert.True(WaitForSize(videoControl, 64, 48));
                // Paused: two snapshots 300 apart must be byte-identical.
                videoControl.SetPipelineState(Gst.State.Paused);
                Thread.Sleep(300);
                byte[] paused = File.ReadAllBytes(Snapshot(videoControl));
                Thread.Sleep(300);
                Assert.Equal(paused, File.ReadAllBytes(Snapshot(videoControl)));

                videoControl.SetPipelineState(Gst.State.Playing);
                Thread.Sleep(300);
                // Once playing, the ball has moved, so the bytes differ from the paused frame.
                Assert.NotEqual(paused, File.ReadAllBytes(Snapshot(videoControl)));
            }
            finally
            {
                Close(videoControl);
            }
        }

        [Fact]
        public void RecordingWritesTheStreamToATsFile()
        {
            ConnectionManager connectionManager = new ConnectionManager { Address = "224.1.1.6", Port = 5106 };
            // Listing the recordings first lets Single find exactly the one file this test writes.
            string[] before = Directory.GetFiles(ConnectionManager.GetRecordingsPath, "rec_*.ts");
            using (new Sender("224.1.1.6", 5106))
            {
                VideoControl videoControl = new VideoControl();
                try
                {
                    List<bool> states = new List<bool>();
                    videoControl.RecordStateChanged += (s, recording) => states.Add(recording);
                    connectionManager.Connect(videoControl);
                    Assert.True(WaitForSize(videoControl, 320, 240));

                    Assert.True(videoControl.RecordEnable());
                    Thread.Sleep(2000);
                    Assert.True(videoControl.RecordDisable());
                    // A second disable while already stopped still returns true but raises no
                    // event, so states holds just one true and one false.
                    Assert.True(videoControl.RecordDisable());
                    Assert.Equal(new[] { true, false }, states);

                    string file = Directory.GetFiles(ConnectionManager.GetRecordingsPath, "rec_*.ts").Except(before).Single();
                    byte[] ts = File.ReadAllBytes(file);
                    // The file is deleted before the checks, so a failing check does not leave it
                    // behind.
                    File.Delete(file);
                    // MPEG-TS: 188-byte packets, each starting with the sync byte 0x47.
                    Assert.True(ts.Length >= 188 * 10);
                    Assert.Equal(0, ts.Length % 188);
                    Assert.All(Enumerable.Range(0, ts.Length / 188), i => Assert.Equal(0x47, ts[i * 188]));

                    videoControl.Reinit(Pipeline(64, 48));
                    // After switching to the local test pipeline, recording cannot start and
                    // RecordEnable returns false.
                    Assert.False(videoControl.RecordEnable());
                }
                finally
                {
                    Close(videoControl);
                }
            }
        }

        /// <summary>
        /// Exposes the protected On* handlers, so mouse events can be raised without a window or
        /// real input.
        /// </summary>
        private class MouseVideoControl : VideoControl
        {
            public void Raise(MouseEventArgs e)
            {
                OnMouseClick(e);
                OnMouseDown(e);
                OnMouseUp(e);
                OnMouseMove(e);
                OnMouseDoubleClick(e);
            }
        }

        [Fact]
        public void MouseEventsAreRaisedWithTheirArguments()
        {
            MouseVideoControl videoControl = new MouseVideoControl();
            try
            {
                List<string> raised = new List<string>();
                MouseEventArgs args = new MouseEventArgs(MouseButtons.Left, 1, 12, 34, 0);
                // Each handler checks that the control and the very same args object arrive, then
                // records its name; the order list shows that each On* call maps to its Video*
                // event.
                MouseEventHandler Record(string name) => (s, e) =>
                {
                    Assert.Same(videoControl, s);
                    Assert.Same(args, e);
                    raised.Add(name);
                };
                videoControl.VideoClick += Record("click");
                videoControl.VideoMouseDown += Record("down");
                videoControl.VideoMouseUp += Record("up");
                videoControl.VideoMouseMove += Record("move");
                videoControl.VideoMouseDoubleClick += Record("double");
                videoControl.Raise(args);
                Assert.Equal(new[] { "click", "down", "up", "move", "double" }, raised);
            }
            finally
            {
                Close(videoControl);
            }
        }
    }
}
