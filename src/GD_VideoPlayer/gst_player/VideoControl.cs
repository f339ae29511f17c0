/*
 * Hosts a video decoder inside a WinForms control and keeps an SVG telemetry overlay on the
 * picture up to date. The constructor reads the pipeline text from pipeline.cfg in a gdPlayer
 * folder under the user's documents, falling back to a built-in default. It then creates the
 * decoder on this control's window handle, lays out the control and starts the overlay. Telemetry
 * setters only write fields of overlayState, and a 250 ms timer turns that state into the
 * decoder's SvgData. Mouse input is re-raised through the Video* events, and recording, snapshot
 * and state calls go straight to the decoder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace GD_VideoPlayer.gst_player
{
    public class VideoControl : UserControl
    {
        private GstDecoder gstDecoder = null;
        private VideoOverlay videoOverlay;
        /// <summary>
        /// Shared between the OSD setters, which write its fields, and the overlay timer, which
        /// reads it on every tick.
        /// </summary>
        private OverlayState overlayState;
        /// <summary>
        /// These frame properties report 0 (or PixelFormat.Undefined) while no decoder exists, so
        /// the overlay's first sizing uses whatever the decoder reports at construction.
        /// </summary>
        public int _FrameWidth => this.gstDecoder == null ? 0 : this.gstDecoder.get_frame_width;
        public int _PixelSize => this.gstDecoder == null ? 0 : this.gstDecoder.get_pixelSize;
        public int _FrameHeight => this.gstDecoder == null ? 0 : this.gstDecoder.get_frame_height;
        public ulong _FrameBufferSize => this.gstDecoder == null ? 0UL : this.gstDecoder.frame_buffer_size;
        public PixelFormat _Pixel_Format => this.gstDecoder == null ? PixelFormat.Undefined : this.gstDecoder.get_pixelFormat;
        public event MouseEventHandler VideoClick;
        public event MouseEventHandler VideoMouseDown;
        public event MouseEventHandler VideoMouseUp;
        public event MouseEventHandler VideoMouseMove;
        public event MouseEventHandler VideoMouseDoubleClick;
        /// <summary>
        /// Each override runs the base handler first, so ordinary MouseClick subscribers are called
        /// before VideoClick subscribers.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            this.VideoClick?.Invoke(this, e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            this.VideoMouseDown?.Invoke(this, e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            this.VideoMouseMove?.Invoke(this, e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            this.VideoMouseUp?.Invoke(this, e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            this.VideoMouseDoubleClick?.Invoke(this, e);
        }
        private string getConfigPath(string filename)
        {
            // Creating the folder here lets the later File.WriteAllText of the default config
            // succeed on first run.
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + "gdPlayer" + Path.DirectorySeparatorChar;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return Path.Combine(dir, filename);
        }
        private string readPipelineConfig()
        {
            // The default pipeline feeds RTP-wrapped MP2T from appsrc "source" into a tee. One
            // branch goes through valve "recvalve" (dropping by default) to filesink
            // "recfilesink". The other demuxes and decodes through "overlay", then splits to a
            // display sink and a BGRA appsink.
            string defaultConfig = "appsrc name=source is-live=true format=time !  application/x-rtp, media=video, clock-rate=90000, encoding-name=MP2T ! rtpjitterbuffer ! rtpmp2tdepay ! tee name=ts ! queue ! valve name=recvalve drop=true ! filesink name=recfilesink async=false  ts. ! queue ! tsdemux name=demux ! decodebin ! videoconvert ! rsvgoverlay name=overlay ! tee name=video ! queue ! videoconvert ! autovideosink sync=false  video. ! queue ! videoconvert ! video/x-raw, format=BGRA ! appsink name=appsink";
            string pipConfig = getConfigPath("pipeline.cfg");
            if (File.Exists(pipConfig))
            {
                string config = File.ReadAllText(pipConfig);
                // Non-empty file content is used as-is with no check, and an empty file is
                // overwritten with the default text.
                if (!String.IsNullOrEmpty(config))
                {
                    defaultConfig = config;
                }
                else
                {
                    File.WriteAllText(pipConfig, defaultConfig);
                }
            }
            else
            {
                File.WriteAllText(pipConfig, defaultConfig);
            }
            return defaultConfig;
        }
        /// <summary>
        /// OverlayDefined is set by the constructor and Reinit from whether the active pipeline
        /// text names an element "overlay".
        /// </summary>
        public bool DrawHUD;
        public bool DrawOverlay = true;
        public bool OverlayDefined = true;
        public VideoControl()
        {
            string pip = readPipelineConfig();
            // The pipeline text is matched with spaces removed, so "name = overlay" also counts as
            // defining an overlay element. Reinit matches the same way.
            if (!pip.Replace(" ", "").Contains("name=overlay") )
            {
                OverlayDefined = false;
            }
            // Windows line breaks are stripped so the config file may spread one pipeline over
            // several lines; the overlay check above has already run on the raw text.
            if (pip.Contains("\r\n"))
            {
                pip = pip.Replace("\r\n", "");
            }
            // Reading base.Handle creates the window handle if needed. The decoder must exist
            // before InitOverlay, which subscribes to its events and reads its frame size.
            this.gstDecoder = new GstDecoder(pip, base.Handle);
            this.InitializeComponent();
            this.InitOverlay();
        }

        /// <summary>
        /// This releases the current pipeline and then loads the given one, or reads pipeline.cfg
        /// again when the argument is empty. OverlayDefined follows the pipeline loaded.
        /// </summary>
        public void Reinit(string pipeline = "")
        {
            if (gstDecoder != null)
            {
                gstDecoder.Release();
            }
            // An empty argument rereads pipeline.cfg, which also rewrites the default if the file
            // is gone or empty. Neither branch strips line breaks as the constructor does.
            if (String.IsNullOrEmpty(pipeline))
            {
                string pip = readPipelineConfig();
                OverlayDefined = pip.Replace(" ", "").Contains("name=overlay");
                gstDecoder.SetPipeline(pip, false);
            }
            else
            {
                OverlayDefined = pipeline.Replace(" ", "").Contains("name=overlay");
                gstDecoder.SetPipeline(pipeline, false);
            }
        }

        private void InitOverlay()
        {
            // The overlay is sized once from the current frame size and again on every
            // ResolutionChanged.
            videoOverlay = new VideoOverlay();
            videoOverlay.SetOverlayResolution(_FrameWidth, _FrameHeight);
            if (gstDecoder != null)
            {
                gstDecoder.ResolutionChanged += (s, e) => {
                    videoOverlay.SetOverlayResolution(_FrameWidth, _FrameHeight);
                };
                gstDecoder.RecordStateChanged += (s, e) => {
                    // The decoder's record state is re-raised with this control as sender.
                    RecordStateChanged?.Invoke(this,e);
                };
                Timer timer = new Timer() {Interval = 250};
                timer.Tick += (s, e) => {
                    // An SVG is rendered when DrawOverlay is on or a nonzero camera fov is known;
                    // the last argument says whether fov is available. With DrawOverlay false and
                    // fov 0, each tick sets SvgData to an empty string.
                    if (DrawOverlay == true || overlayState.fov != 0f)
                    {
                        gstDecoder.SvgData = videoOverlay.GetSvgOverlayData(overlayState, DrawHUD, DrawOverlay, overlayState.fov != 0f);
                    }
                    else
                    {
                        gstDecoder.SvgData = "";
                    }
                };
                timer.Enabled = true;
                // The timer is stopped with the control, so it no longer touches the decoder.
                this.Disposed += (s, e) => timer.Dispose();
            }
        }

        /// <summary>
        /// gstDecoder is set in the constructor, so these calls pass straight through to it.
        /// </summary>
        public void PushBuffer(byte[] dataBuffer)
        {
            this.gstDecoder.PushBuffer(dataBuffer);
        }

        public void TakeSnapshot(String fileName, double lat = 0, double lon = 0, double alt = 0)
        {
            this.gstDecoder.TakeSnapshot(fileName, lat, lon, alt);
        }
        public void SetPipelineState(Gst.State state)
        {
            this.gstDecoder.SetPipelineState(state);
        }
        public event EventHandler<bool> RecordStateChanged;
        /// <summary>
        /// IsRecording reports the decoder's state, while SetRecordState only changes the recording
        /// flag drawn in the overlay.
        /// </summary>
        public bool IsRecording
        {
            get
            {
                return this.gstDecoder.IsRecording;
            }
        }
        public bool RecordEnable()
        {
            return gstDecoder.RecordEnable();
        }
        public bool RecordDisable()
        {
            return this.gstDecoder.RecordDisable();
        }
        //////////////////// OSD Setters
        public void UpdateTrackerPosition(short x, short y)
        {
            overlayState.trackerX = x;
            overlayState.trackerY = y;
        }
        public void SetRecordState(bool state)
        {
            overlayState.recording = state;
        }
        public void SetUavAttitude(float roll, float pitch, float yaw)
        {
            overlayState.uavRoll = roll;
            overlayState.uavPitch = pitch;
            // A negative yaw is shifted into the 0–360 range: -90 becomes 270. Values below -360
            // stay negative.
            if (yaw < 0)
            {
                overlayState.uavYaw = yaw + 360;
            }
            else
            {
                overlayState.uavYaw = yaw;
            }
        }
        public void SetUavPosition(float lat, float lon, float alt)
        {
            overlayState.uavLat = lat;
            overlayState.uavLon = lon;
            overlayState.uavAlt = alt;
        }
        public OverlayState GetOverlayState()
        {
            return overlayState;
        }
        public void SetArspeed(float airspeed)
        {
            overlayState.uavAirspeed = airspeed;
        }
        public void SetBatteryStatus(float voltage)
        {
            overlayState.uavBatVoltage = voltage;
        }

        public void SetBatteryRemaining(float percentage)
        {
            overlayState.uavBatRemaining = percentage;
        }
        public void SetHomePosition(float lat, float lon, float alt)
        {
            // Home coordinates arrive as scaled integers: lat and lon are divided by 10^7 and alt
            // by 1000. So 473977418 becomes about 47.39774 and 12000 becomes 12.
            GDVideoUtilities.PLLA HomeCoord = new GDVideoUtilities.PLLA
            {
                Lat = (float)(lat / 10000000.0),
                Lng = (float)(lon / 10000000.0),
                Alt = (float)(alt / 1000.0)
            };
            // The UAV position is taken unscaled from overlayState, so SetUavPosition must already
            // have stored plain values for the distance to mean anything.
            GDVideoUtilities.PLLA uavpos = new GDVideoUtilities.PLLA
            {
                Lat = overlayState.uavLat,
                Lng = overlayState.uavLon,
                Alt = overlayState.uavAlt
            };
            // The distance is rounded to the nearest whole number before it is stored for display.
            overlayState.uavDistanceToHome = (int)Math.Round(GDVideoUtilities.Helpers.GetDistance(HomeCoord, uavpos));
        }
        public void SetCameraTargetPosition(float lat, float lon, float alt)
        {
            overlayState.targetLat = lat;
            overlayState.targetLon = lon;
            overlayState.targetAlt = alt;
        }
        public void SetCameraRollPitchFov(float roll, float pitch, float fov)
        {
            overlayState.roll = roll;
            overlayState.pitch = pitch;
            overlayState.fov = fov;
        }
        public void SetCameraMode(string mode)
        {
            // A null mode becomes empty. "local_position" in any letter case is shown as
            // OBSERVATION, and every other mode is stored with its case unchanged.
            if (mode == null)
            {
                mode = "";
            }
            if (mode.ToUpper().Equals("LOCAL_POSITION"))
            {
                mode = "OBSERVATION";
            }

            overlayState.cameraMode = mode;
        }
        /// <summary>
        /// Designer layout sets the name and a default size of 214×220.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // VideoControl
            // 
            this.Name = "VideoControl";
            this.Size = new System.Drawing.Size(214, 220);
            this.ResumeLayout(false);
        }
        /// <summary>
        /// These values match the TIFF/EXIF field type codes, with codes 8 and 9 left out.
        /// </summary>
        public enum ExifTagTypes : short
        {
            BYTE = 1,
            ASCII = 2,
            SHORT = 3,
            LONG = 4,
            RATIONAL = 5,
            UNDEFINED = 6,
            SLONG = 7, 
            SRATIONAL = 10,
        }
    }
}
