/*
 * Sets telemetry on a VideoControl, takes its OverlayState and renders it with VideoOverlay at
 * 1280×720, then checks the SVG text and shapes. The first render has FOV 0 with the second flag
 * off; the second has FOV 30 with the flag on, and adds the camera circle and the altimeter tape.
 */
using GD_VideoPlayer.gst_player;
using Xunit;

namespace GD_VideoPlayer.Tests
{
    public class OsdTests : PlayerTest
    {
        [Fact]
        public void SettersStandInTheSvgThatTheOverlayBuilds()
        {
            using (VideoControl videoControl = new VideoControl())
            {
                // Yaw -90 appears as HEAD 270.0, since -90 + 360 = 270.
                videoControl.SetUavAttitude(10, 5, -90);
                videoControl.SetUavPosition(47.51f, 8.5f, 120);
                // Home 0.01 degrees of latitude south of the UAV, in MAVLink units.
                videoControl.SetHomePosition(475000000, 85000000, 100000);
                videoControl.SetCameraRollPitchFov(90, 25, 0);
                videoControl.SetCameraMode("local_position");
                videoControl.SetRecordState(true);
                // The 64×64 tracker box is centred on the point: 100 − 32 = 68 and 200 − 32 = 168.
                videoControl.UpdateTrackerPosition(100, 200);

                VideoOverlay overlay = new VideoOverlay();
                overlay.SetOverlayResolution(1280, 720);
                OverlayState state = videoControl.GetOverlayState();
                string svg = overlay.GetSvgOverlayData(state, false, true, state.fov != 0f);

                Assert.Contains(">LAT:47.51000<", svg);
                Assert.Contains(">LON:8.50000<", svg);
                Assert.Contains(">ALT:120.0 m<", svg);
                Assert.Contains(">HEAD: 270.0<", svg);
                Assert.Contains(">DIST: 1112 m<", svg);
                Assert.Contains(">OBSERVATION<", svg);
                Assert.Contains(">REC<", svg);
                Assert.Matches("<rect[^>]* x=\"68\" y=\"168\" width=\"64\" height=\"64\"", svg);
                // With FOV 0 the last argument is false, so no camera circle is drawn.
                Assert.DoesNotContain("<circle", svg);
                // The altimeter tape prints the altitude with two decimals; only the HUD draws it.
                Assert.DoesNotContain(">120.00<", svg);

                videoControl.SetCameraRollPitchFov(90, 25, 30);
                state = videoControl.GetOverlayState();
                svg = overlay.GetSvgOverlayData(state, true, true, state.fov != 0f);

                Assert.Contains(">FOV:30.0<", svg);
                Assert.Contains(">120.00<", svg);
                // The worked values of VideoOverlay: pitch 25 at y=450, roll 90 at x=800.
                Assert.Matches("<circle[^>]* cy=\"450\"", svg);
                Assert.Matches("<circle[^>]* cx=\"800\"", svg);
            }
        }
    }
}
