/*
 * Builds the player window: it applies the command-line size, loads the multicast group from a
 * .vpc file, and puts a full-size VideoControl under a tool strip. The buttons start
 * ConnectionManager's receive thread, which feeds datagrams to the control, and drive recording,
 * snapshots and the HUD and overlay layers. Closing the window stops the pipeline.
 */
using System;
using System.IO;
using System.Windows.Forms;
using GD_VideoPlayer.gst_player;
using GDVideoPlayerCommon;

namespace GD_VideoPlayer
{
    public class MainForm : Form
    {
        private readonly VideoControl videoControl;
        private readonly ConnectionManager connectionManager = new ConnectionManager();
        private readonly ToolStripButton recordButton;

        public MainForm(Options options)
        {
            this.Text = "GD_VideoPlayer";
            if (options.Width.HasValue)
            {
                this.Width = options.Width.Value;
            }
            if (options.Height.HasValue)
            {
                this.Height = options.Height.Value;
            }

            if (options.HasValidVpcFile)
            {
                connectionManager.LoadVpcFile(options.VpcFile);
            }

            videoControl = new VideoControl { Dock = DockStyle.Fill };

            ToolStripButton connectButton = new ToolStripButton("Connect");
            // Each click closes the previous socket and starts a new receive thread, so clicking
            // again rejoins the group.
            connectButton.Click += (s, e) => connectionManager.Connect(videoControl);

            ToolStripButton snapshotButton = new ToolStripButton("Snapshot");
            snapshotButton.Click += (s, e) => TakeSnapshot();

            // The button follows RecordStateChanged, so it shows whether recording really runs.
            recordButton = new ToolStripButton("Record") { CheckOnClick = true };
            recordButton.Click += (s, e) =>
            {
                // CheckOnClick has already toggled Checked when Click runs, so Checked is the
                // state just requested.
                if (recordButton.Checked)
                {
                    videoControl.RecordEnable();
                }
                else
                {
                    videoControl.RecordDisable();
                }
            };
            videoControl.RecordStateChanged += (s, recording) =>
            {
                // Setting Checked in code raises CheckedChanged but not Click, so this does not
                // call RecordEnable or RecordDisable again.
                recordButton.Checked = recording;
                videoControl.SetRecordState(recording);
            };

            // CheckedChanged, unlike Click, also fires when Checked is set in code, so the control
            // follows the button either way; the initial value comes from the control.
            ToolStripButton hudButton = new ToolStripButton("HUD") { CheckOnClick = true, Checked = videoControl.DrawHUD };
            hudButton.CheckedChanged += (s, e) => videoControl.DrawHUD = hudButton.Checked;
            ToolStripButton overlayButton = new ToolStripButton("Overlay") { CheckOnClick = true, Checked = videoControl.DrawOverlay };
            overlayButton.CheckedChanged += (s, e) => videoControl.DrawOverlay = overlayButton.Checked;

            ToolStrip toolStrip = new ToolStrip();
            toolStrip.Items.AddRange(new ToolStripItem[] { connectButton, snapshotButton, recordButton, hudButton, overlayButton });

            // The control that fills is added first, so the docked tool strip keeps the top edge.
            this.Controls.Add(videoControl);
            this.Controls.Add(toolStrip);

            // Stopping the pipeline ends its streaming threads, which would otherwise keep the
            // process running after the window has closed.
            this.FormClosing += (s, e) => videoControl.SetPipelineState(Gst.State.Null);

            if (options.ShouldAutoConnect)
            {
                // Shown fires once, after the window first appears, so auto-connect runs a single
                // time.
                this.Shown += (s, e) => connectionManager.Connect(videoControl);
            }
        }

        private void TakeSnapshot()
        {
            OverlayState state = videoControl.GetOverlayState();
            // The name has one-second resolution, so two snapshots in the same second get the same
            // path.
            string fileName = Path.Combine(ConnectionManager.GetRecordingsPath, "snap_" + DateTime.Now.ToString("yyyy-MM-dd-HH_mm_ss") + ".png");
            videoControl.TakeSnapshot(fileName, state.uavLat, state.uavLon, state.uavAlt);
        }
    }
}
