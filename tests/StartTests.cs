/*
 * Tests that MainForm sizes itself and builds its child controls from parsed options, stops its
 * pipeline when closed, and sets auto-connect from the arguments. Parse runs arguments through
 * CommandLine's Parser and returns the parsed Options.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CommandLine;
using GD_VideoPlayer.gst_player;
using Xunit;

namespace GD_VideoPlayer.Tests
{
    public class StartTests : PlayerTest
    {
        private static Options Parse(params string[] args)
        {
            Options options = null;
            // WithParsed runs only on a successful parse, so invalid input leaves options null.
            new Parser().ParseArguments<Options>(args).WithParsed(o => options = o);
            return options;
        }

        [Fact]
        public void ArgumentsOpenTheWindowWithTheToolbarAndTheVideoControl()
        {
            using (MainForm form = new MainForm(Parse("-w", "640", "-h", "480")))
            {
                Assert.Equal(640, form.Width);
                Assert.Equal(480, form.Height);
                // Single also fails the test unless exactly one VideoControl is present.
                Assert.Equal(DockStyle.Fill, form.Controls.OfType<VideoControl>().Single().Dock);
                ToolStrip toolStrip = form.Controls.OfType<ToolStrip>().Single();
                Assert.Equal(new[] { "Connect", "Snapshot", "Record", "HUD", "Overlay" }, toolStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
            }
        }

        [Fact]
        public void ClosingTheWindowStopsThePipeline()
        {
            // Replaces the default pipeline with a small live test source that needs no network.
            File.WriteAllText(ConfigPath, "videotestsrc is-live=true ! video/x-raw, width=64, height=48, format=BGRA ! appsink name=appsink");
            MainForm form = new MainForm(Parse());
            VideoControl videoControl = form.Controls.OfType<VideoControl>().Single();
            form.Show();
            // A written snapshot shows that a frame arrived, within WaitFor's default 15 seconds.
            Assert.True(WaitFor(() => File.Exists(Snapshot(videoControl))));

            form.Close();
            // A stopped pipeline holds no last frame, so no snapshot is written.
            Assert.False(File.Exists(Snapshot(videoControl)));
        }

        [Fact]
        public void AVpcPathOrConnectAutoConnects()
        {
            Assert.True(Parse("link.VPC").ShouldAutoConnect);
            Assert.True(Parse("--connect").ShouldAutoConnect);
            Assert.False(Parse("link.txt").ShouldAutoConnect);
            // A non-numeric width makes the parse fail, so Parse returns null.
            Assert.Null(Parse("-w", "wide"));
        }
    }
}
