/*
 * Runs a GStreamer pipeline built from a launch string. SetPipeline parses it, finds elements by
 * name ("appsink", "source", "overlay", "recvalve", "recfilesink", "demux"), attaches bus handlers
 * and debug probes, and drives it to PLAYING; Release takes it back to NULL. Encoded data enters
 * through PushBuffer into the app source. The appsink's frames feed a one-time resolution report
 * in OnNewSample and TakeSnapshot, which converts the latest frame to a 32-bit bitmap and saves
 * it, geotagged as JPEG when coordinates are given. Recording switches a valve and a file sink
 * inside the same pipeline, so RecordEnable and RecordDisable only work after SetPipeline has
 * found both elements.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

using Gst;
using Gst.App;
using Gst.Video;
using GLib;
using GDVideoUtilities;
using System.Reflection;

namespace GD_VideoPlayer.gst_player
{

    public partial class GstDecoder
    {
        // Pipeline items
        Gst.App.AppSrc AppSource = null;
        /// <summary>
        /// Wraps the element named "appsink". SetPipeline configures it to keep only the newest
        /// buffer, and TakeSnapshot reads it through its last sample.
        /// </summary>
        Gst.App.AppSink AppSink;
        Gst.Base.BaseSink VideoSink;
        /// <summary>
        /// Null before the first successful parse and after a failed one. The state, recording and
        /// kick methods check it before touching any element.
        /// </summary>
        Gst.Element _pipeline = null;
        /// <summary>
        /// Native handle given to whichever sink posts the prepare-window-handle message. It is set
        /// once in the constructor and reused for every pipeline.
        /// </summary>
        private IntPtr WindowHandle;
        /// <summary>
        /// Bus of the current pipeline, kept so SetPipeline can detach both handlers and the signal
        /// watch before dropping the old pipeline.
        /// </summary>
        private Gst.Bus GstBus = null;
        public Element _valve;


        /// <summary>
        /// Set only after Gst.Application.Init succeeds. PushBuffer refuses all data while it is
        /// false.
        /// </summary>
        private bool IsInitialized = false;

        // frame to output
        private readonly object RGB_lock = new object();
        /// <summary>
        /// Frame size last reported by appsink caps, written by OnNewSample and TakeSnapshot. Both
        /// stay zero until a sample arrives.
        /// </summary>
        private int _width = 0;
        private int _height = 0;
        /// <summary>
        /// Bytes per pixel. It is zero at construction, so InitializeOutputBuffer sizes the buffer
        /// as 0 × 0 × 0 = 0 bytes.
        /// </summary>
        private int _pixelSize = 0;
        private PixelFormat _pixelFormat;
        /// <summary>
        /// Guarded by RGB_lock. SetOutputBufferSize replaces it only when the requested length
        /// differs.
        /// </summary>
        private byte[] RGB_output_buffer;
        public bool newsnapshotavailable = false;

        // svg overlay
        private Element mSvgOverlay = null;
        /// <summary>
        /// Last values given through the Svg properties, kept whether or not an overlay element
        /// exists. The defaults are 1280 × 720.
        /// </summary>
        private string svgData = "";
        private int svgWidth = 1280;
        private int svgHeight = 720;

        // recording
        private Element _recValve = null;
        /// <summary>
        /// Together with _recValve these are the elements named "recfilesink" and "recvalve". The
        /// valve's drop property decides whether data reaches the file sink. When the launch string
        /// lacks either element both stay null, and RecordEnable and RecordDisable return false.
        /// </summary>
        private Element _recFileSink = null;
        /// <summary>
        /// Path of the file being written, used only for the log line when recording stops.
        /// Teardown clears it.
        /// </summary>
        private string _currentRecordPath = null;

        // resolution signaling
        private bool _resolutionPrimed = false;
        /// <summary>
        /// Raised by OnNewSample for the first sized sample after each SetPipeline, and by
        /// TakeSnapshot when a snapshot frame's size differs from the stored one.
        /// </summary>
        public event EventHandler ResolutionChanged;

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        protected void onResolutionChanged(EventArgs e)
        {
            var handler = ResolutionChanged;
            if(handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Forwards the requested state to the current pipeline. With no pipeline it reports
        /// Failure instead of throwing.
        /// </summary>
        public Gst.StateChangeReturn SetPipelineState(Gst.State state)
        {
            if(_pipeline != null)
                return _pipeline.SetState(state);
            return Gst.StateChangeReturn.Failure;
        }

        public ulong frame_buffer_size { get; set; }
        public int get_frame_height { get { return this._height; } }
        public int get_frame_width { get { return this._width; } }
        public int get_pixelSize { get { return this._pixelSize; } }
        public PixelFormat get_pixelFormat { get { return this._pixelFormat; } }

        /// <summary>
        /// Sizes the output buffer as width × height × bytes per pixel; for example 1280 × 720 × 4
        /// gives 3,686,400 bytes.
        /// </summary>
        private void InitializeOutputBuffer()
        {
            SetOutputBufferSize((ulong)(this._width * this._height * this._pixelSize));
        }
        /// <summary>
        /// Reallocates under RGB_lock, so a reader holding the lock never sees the array swapped
        /// mid-use. An unchanged size keeps the existing array and its contents.
        /// </summary>
        private void SetOutputBufferSize(ulong size)
        {
            lock (RGB_lock)
            {
                if (RGB_output_buffer == null ||
                    RGB_output_buffer.Length != (int)size)
                {
                    RGB_output_buffer = new byte[size];
                }
            }
        }

        /// <summary>
        /// When an overlay was found, writes go to its "data" property first, then to the field.
        /// Reading back always returns the last value set.
        /// </summary>
        public string SvgData
        {
            get { return this.svgData; }
            set
            {
                if (this.mSvgOverlay != null)
                {
                    mSvgOverlay["data"] = value;
                }
                this.svgData = value;
            }
        }
        /// <summary>
        /// Same pattern as SvgData, applied to the overlay's "width" property.
        /// </summary>
        public int SvgWidth
        {
            get { return this.svgWidth; }
            set
            {
                if (this.mSvgOverlay != null)
                {
                    this.mSvgOverlay["width"] = value;
                }
                this.svgWidth = value;
            }
        }
        /// <summary>
        /// Same pattern as SvgData, applied to the overlay's "height" property.
        /// </summary>
        public int SvgHeight
        {
            get { return this.svgHeight; }
            set
            {
                if (this.mSvgOverlay != null)
                {
                    this.mSvgOverlay["height"] = value;
                }
                this.svgHeight = value;
            }
        }

        /// <summary>
        /// GStreamer video pipeline manager
        /// </summary>
        /// <param name="renderSurfaceHandle">handle of the window the video is rendered into</param>
        public GstDecoder(string gstPipeline, IntPtr renderSurfaceHandle)
        {
            // If GStreamer cannot initialise, the environment variables that steer plugin lookup
            // are logged, a message box is shown and the constructor returns early. IsInitialized
            // then stays false, no pipeline exists, and PushBuffer returns false.
            try
            {
                Gst.Application.Init();
            }
            catch (Exception ex)
            {
                Dbg.WriteLine(String.Format("Gstreamer Init Exception: {0}", ex));
                Dbg.WriteLine("PATH: " + Environment.GetEnvironmentVariable("PATH"));
                Dbg.WriteLine("GST_ROOT: " + Environment.GetEnvironmentVariable("GST_ROOT"));
                Dbg.WriteLine("GST_REGISTRY: " + Environment.GetEnvironmentVariable("GST_REGISTRY"));
                Dbg.WriteLine("GST_PLUGIN_SYSTEM_PATH: " + Environment.GetEnvironmentVariable("GST_PLUGIN_SYSTEM_PATH"));
                Dbg.WriteLine("GST_PLUGIN_PATH: " + Environment.GetEnvironmentVariable("GST_PLUGIN_PATH"));

                System.Windows.Forms.MessageBox.Show(String.Format("Gstreamer Init Exception: {0}", ex));
                return;
            }
            // The handle must be stored before SetPipeline. Its change to PLAYING can make a sink
            // ask for a window at once through Bus_SyncMessage.
            this.WindowHandle = renderSurfaceHandle;
            this.InitializeOutputBuffer();
            this.IsInitialized = true;
            // SetPipeline only writes initialInit to the log.
            SetPipeline(gstPipeline, true);
        }

        /// <summary>
        /// Limits a converted colour channel to 0..255. Luma 235 with neutral chroma gives (298 ×
        /// 219 + 128) &gt;&gt; 8 = 255 and needs no clamp; a large V pushes R above 255 and is
        /// capped.
        /// </summary>
        private int Clamp(int val)
        {
            return ((val > 255) ? 255 :
                    ((val < 0) ? 0 : val));
        }

        /// <summary>
        /// Saves the most recent frame held by the appsink as a PNG, its extension replaced with
        /// .png. The image is geotagged, and saved as a .jpg instead, only when at least one of
        /// lat/lon/alt is non-zero, so a fix at exactly 0,0,0 is saved without tags.
        /// </summary>
        public void TakeSnapshot(string fileName, double lat = 0, double lon = 0, double alt = 0)
        {
            // With no appsink (no pipeline, or a pipeline without "appsink") there is nothing to
            // read, so the call just returns.
            if (AppSink == null) return;

            // A null sample means no frame has reached the appsink yet, for example right after
            // SetPipeline.
            Gst.Sample sample = AppSink.LastSample;
            if (sample == null)
            {
                Dbg.WriteLine("No frame available for snapshot.");
                return;
            }

            try
            {
                int width = 0, height = 0;
                string format = "UNKNOWN";

                // Width, height and format come from the first caps structure. A missing size
                // stays 0, the Bitmap constructor then throws, and the catch below logs it.
                using (Caps frameCaps = sample.Caps)
                {
                    Structure structure = frameCaps.GetStructure(0);

                    structure.GetInt("width", out width);
                    structure.GetInt("height", out height);
                    format = structure.GetString("format") ?? "UNKNOWN";
                }

                // If resolution changed since last resolution primer, update saved dims
                if (width != _width || height != _height)
                {
                    // The stored size follows the snapshot frame, so get_frame_width and
                    // get_frame_height match what was saved.
                    _width = width;
                    _height = height;
                    onResolutionChanged(EventArgs.Empty);
                }

                using (Gst.Buffer buffer = sample.Buffer)
                {
                    // If the buffer cannot be mapped for reading, the snapshot ends silently; the
                    // outer finally still disposes the sample.
                    if (!buffer.Map(out MapInfo info, MapFlags.Read))
                        return;

                    try
                    {
                        // Format32bppArgb is laid out in memory as B, G, R, A, so every branch
                        // below writes BGRA byte order into the locked bits.
                        using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                        {
                            BitmapData data = bmp.LockBits(
                                new Rectangle(0, 0, width, height),
                                ImageLockMode.WriteOnly,
                                PixelFormat.Format32bppArgb);

                            try
                            {
                                // Format names are compared upper-case. Any format not listed
                                // falls back to CopyRawToBitmap, which reads 4 bytes per pixel
                                // whatever the real layout.
                                switch (format.ToUpperInvariant())
                                {
                                    case "I420":
                                        ConvertI420ToBGRA(info.Data, width, height, data.Scan0, data.Stride);
                                        break;
                                    case "NV12":
                                        ConvertNV12ToBGRA(info.Data, width, height, data.Scan0, data.Stride);
                                        break;
                                    case "BGRA":
                                    case "BGRX":
                                        CopyRawToBitmap(info.Data, width, height, data.Scan0, data.Stride);
                                        break;
                                    case "RGBA":
                                    case "RGBX":
                                        ConvertRGBAtoBGRA(info.Data, width, height, data.Scan0, data.Stride);
                                        break;
                                    default:
                                        Dbg.WriteLine("Warning: unexpected format '" + format + "', attempting raw copy.");
                                        CopyRawToBitmap(info.Data, width, height, data.Scan0, data.Stride);
                                        break;
                                }
                            }
                            finally
                            {
                                // UnlockBits sits in a finally, so the bitmap is released even
                                // when a converter throws. Saving a bitmap that is still locked
                                // would fail.
                                bmp.UnlockBits(data);
                            }

                            if (lat != 0 || lon != 0 || alt != 0)
                            {
                                using (Image geoTaggedImage = Geotag(bmp, lat, lon, alt))
                                {
                                    // The PNG encoder drops the GPS property items, so the tagged
                                    // image is kept as the JPEG that Geotag made.
                                    geoTaggedImage.Save(Path.ChangeExtension(fileName, ".jpg"), ImageFormat.Jpeg);
                                }
                            }
                            else
                            {
                                bmp.Save(Path.ChangeExtension(fileName, ".png"), ImageFormat.Png);
                            }
                        }
                    }
                    finally
                    {
                        // Unmapping waits until the bitmap is saved, because the converters read
                        // straight from info.Data.
                        buffer.Unmap(info);
                    }
                }
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("TakeSnapshot exception: " + ex.Message);
            }
            finally
            {
                // Runs on every path after the null check, including the early return from inside
                // the try.
                sample.Dispose();
            }
        }


        /// <summary>
        /// Copies row by row. Source rows are read as packed, width × 4 bytes apart, and
        /// destination rows are dstStride apart; for width 3 the source rows start at 0, 12 and 24.
        /// The count is capped at the stride, so a row never spills into the next destination row.
        /// </summary>
        private void CopyRawToBitmap(byte[] src, int width, int height, IntPtr dstPtr, int dstStride)
        {
            int rowBytes = width * 4;
            for (int y = 0; y < height; y++)
            {
                int count = Math.Min(rowBytes, dstStride);
                Marshal.Copy(src, y * rowBytes, dstPtr + y * dstStride, count);
            }
        }
        /// <summary>
        /// Swaps bytes 0 and 2 of each pixel (R and B) and keeps G and alpha. Source rows advance
        /// by width × 4 and destination rows by dstStride, which skips bitmap row padding.
        /// </summary>
        private unsafe void ConvertRGBAtoBGRA(byte[] src, int width, int height, IntPtr dstPtr, int dstStride)
        {
            fixed (byte* srcPtr = src)
            {
                byte* pSrc = srcPtr;
                byte* pDst = (byte*)dstPtr;

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        byte r = pSrc[x * 4 + 0];
                        byte g = pSrc[x * 4 + 1];
                        byte b = pSrc[x * 4 + 2];
                        byte a = pSrc[x * 4 + 3];

                        pDst[x * 4 + 0] = b;
                        pDst[x * 4 + 1] = g;
                        pDst[x * 4 + 2] = r;
                        pDst[x * 4 + 3] = a;
                    }
                    pSrc += width * 4;
                    pDst += dstStride;
                }
            }
        }
        /// <summary>
        /// Expects planar 4:2:0 with packed planes: Y is width × height bytes, U follows at
        /// (width/2) × (height/2), then V. For 4 × 2 pixels, Y is bytes 0–7, U bytes 8–9 and V
        /// bytes 10–11. Pixel (3,1) reads index 0 × 2 + 1 = 1 of each chroma plane, so one chroma
        /// sample covers a 2 × 2 block.
        /// </summary>
        private unsafe void ConvertI420ToBGRA(byte[] src, int width, int height, IntPtr dstPtr, int dstStride)
        {
            fixed (byte* srcPtr = src)
            {
                byte* yPlane = srcPtr;
                byte* uPlane = yPlane + width * height;
                byte* vPlane = uPlane + (width / 2) * (height / 2);

                byte* pDst = (byte*)dstPtr;

                for (int y = 0; y < height; y++)
                {
                    byte* pDstRow = pDst;
                    int uvY = y / 2;

                    for (int x = 0; x < width; x++)
                    {
                        int uvX = x / 2;
                        int Y = yPlane[y * width + x];
                        int U = uPlane[uvY * (width / 2) + uvX];
                        int V = vPlane[uvY * (width / 2) + uvX];

                        // Integer BT.601 limited-range maths: luma is offset by 16 and chroma by
                        // 128, coefficients are scaled by 256, and +128 rounds before the >> 8.
                        // Y=16 with U=V=128 gives C=D=E=0, which is black.
                        int C = Y - 16;
                        int D = U - 128;
                        int E = V - 128;

                        int R = Clamp((298 * C + 409 * E + 128) >> 8);
                        int G = Clamp((298 * C - 100 * D - 208 * E + 128) >> 8);
                        int B = Clamp((298 * C + 516 * D + 128) >> 8);

                        *pDstRow++ = (byte)B;
                        *pDstRow++ = (byte)G;
                        *pDstRow++ = (byte)R;
                        *pDstRow++ = 255;
                    }

                    // Alpha is always 255. Rows advance by the bitmap stride, not by width × 4.
                    pDst += dstStride;
                }
            }
        }
        /// <summary>
        /// NV12 holds full-size Y, then one plane of interleaved U,V pairs whose row length equals
        /// the Y width. uvX rounds x down to an even byte: x=5 gives uvX=4, so U is byte 4 and V
        /// byte 5 of chroma row y/2.
        /// </summary>
        private unsafe void ConvertNV12ToBGRA(byte[] src, int width, int height, IntPtr dstPtr, int dstStride)
        {
            fixed (byte* srcPtr = src)
            {
                byte* yPlane = srcPtr;
                byte* uvPlane = yPlane + width * height;
                byte* pDst = (byte*)dstPtr;

                for (int y = 0; y < height; y++)
                {
                    byte* pDstRow = pDst;
                    int uvY = y / 2;

                    for (int x = 0; x < width; x++)
                    {
                        int uvX = (x / 2) * 2;
                        int Y = yPlane[y * width + x];
                        int U = uvPlane[uvY * width + uvX];
                        int V = uvPlane[uvY * width + uvX + 1];

                        int C = Y - 16;
                        int D = U - 128;
                        int E = V - 128;

                        // Uses the same coefficients as the I420 path, so equal samples give equal
                        // colours in both formats.
                        int R = Clamp((298 * C + 409 * E + 128) >> 8);
                        int G = Clamp((298 * C - 100 * D - 208 * E + 128) >> 8);
                        int B = Clamp((298 * C + 516 * D + 128) >> 8);

                        *pDstRow++ = (byte)B;
                        *pDstRow++ = (byte)G;
                        *pDstRow++ = (byte)R;
                        *pDstRow++ = 255;
                    }

                    pDst += dstStride;
                }
            }
        }

        /// <summary>
        /// The sign of each value goes into a reference (N/S, E/W, above/below sea level), because
        /// the values written below are unsigned magnitudes. Latitude and longitude go through
        /// ConvertToRationalTriplet, and altitude through ConvertToRational.
        /// </summary>
        private static Image Geotag(Image original, double lat, double lng, double alt)
        {
            char latDirection = 'N';
            if (lat < 0)
            {
                latDirection = 'S';
                lat = -lat; // Convert to absolute value
            }
            char longDirection = 'E';
            if (lng < 0)
            {
                longDirection = 'W';
                lng = -lng; // Convert to absolute value
            }
            byte altitudeRef = 0;
            if (alt < 0)
            {
                altitudeRef = 1; // Below sea level
                alt = -alt;
            }

            // The bitmap is re-encoded as JPEG in memory and read back. The stream stays open
            // because an Image from FromStream needs it for the image's lifetime; the caller
            // disposes the returned image.
            MemoryStream ms = new MemoryStream();
            original.Save(ms, ImageFormat.Jpeg);
            ms.Seek(0, SeekOrigin.Begin);

            Image tagged_img = Image.FromStream(ms);

            // AddProperty reuses an existing property item as a template, or makes a blank one
            // when the image read back from the stream carries none.
            AddProperty(tagged_img, 0x0, VideoControl.ExifTagTypes.BYTE, new byte[] { 0x2, 0x3, 0x0, 0x0 });
            // Ids 1 and 3 hold the one-letter direction strings, NUL-terminated as ASCII property
            // values must be. Ids 2 and 4 hold the degree/minute/second triplets.
            AddProperty(tagged_img, 0x1, VideoControl.ExifTagTypes.ASCII, new byte[] { (byte)latDirection, 0x00 });
            AddProperty(tagged_img, 0x2, VideoControl.ExifTagTypes.RATIONAL, ConvertToRationalTriplet(lat));
            AddProperty(tagged_img, 0x3, VideoControl.ExifTagTypes.ASCII, new byte[] { (byte)longDirection, 0x00 });
            AddProperty(tagged_img, 0x4, VideoControl.ExifTagTypes.RATIONAL, ConvertToRationalTriplet(lng));
            // Altitude is stored as a rational with denominator 1000, so it keeps millimetre
            // steps. For example, 123.4567 becomes 123457/1000. The sign goes into the altitude
            // reference, as the unsigned numerator can't hold it.
            AddProperty(tagged_img, 0x5, VideoControl.ExifTagTypes.BYTE, new byte[] { altitudeRef });
            AddProperty(tagged_img, 0x6, VideoControl.ExifTagTypes.RATIONAL, ConvertToRational(alt, 1000));
            // Local time in the colon-separated "yyyy:MM:dd HH:mm:ss" form, with a trailing zero
            // byte added by the Concat below.
            DateTime date = DateTime.Now;
            string dateTime = date.ToString("yyyy:MM:dd HH:mm:ss");
            AddProperty(tagged_img, 0x9003, VideoControl.ExifTagTypes.ASCII, Encoding.ASCII.GetBytes(dateTime).Concat(new byte[1]).ToArray());
            // Two more ASCII entries hold fixed text, each NUL-terminated the same way.
            AddProperty(tagged_img, 0x010F, VideoControl.ExifTagTypes.ASCII, Encoding.ASCII.GetBytes("dranerel").Concat(new byte[1]).ToArray());
            AddProperty(tagged_img, 0x0110, VideoControl.ExifTagTypes.ASCII, Encoding.ASCII.GetBytes("videoplayer").Concat(new byte[1]).ToArray());

            return tagged_img;
        }
        /// <summary>
        /// Packs value × denominator, rounded, as a 4-byte numerator followed by the 4-byte
        /// denominator, in BitConverter's machine byte order. The value must be non-negative and
        /// fit in a uint once scaled; Geotag passes the absolute altitude. For example, 0 becomes
        /// 0/1000.
        /// </summary>
        private static byte[] ConvertToRational(double value, uint denominator)
        {
            return BitConverter.GetBytes((uint)Math.Round(value * denominator)).Concat(BitConverter.GetBytes(denominator)).ToArray();
        }
        /// <summary>
        /// Splits a non-negative angle into degrees, minutes and hundredths of a second. For
        /// example, 47.6062 gives 47/1, 36/1 and 2232/100 (0.372 min × 60 × 100 = 2232), which is
        /// 22.32 seconds. Geotag passes absolute values, so Math.Floor truncates toward zero here.
        /// </summary>
        private static byte[] ConvertToRationalTriplet(double value)
        {
            int degrees = (int)Math.Floor(value);
            value = (value - degrees) * 60.0;
            int minutes = (int)Math.Floor(value);
            value = (value - minutes) * 60 * 100;
            int seconds = (int)Math.Round(value);

            // 24 bytes hold three rationals, each two 4-byte integers.
            byte[] ratTriplet = new byte[24];
            int index = 0;

            Array.Copy(BitConverter.GetBytes(degrees), 0, ratTriplet, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes(1), 0, ratTriplet, index, 4);
            index += 4;

            Array.Copy(BitConverter.GetBytes(minutes), 0, ratTriplet, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes(1), 0, ratTriplet, index, 4);
            index += 4;

            Array.Copy(BitConverter.GetBytes(seconds), 0, ratTriplet, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes(100), 0, ratTriplet, index, 4);

            return ratTriplet;
        }
        /// <summary>
        /// Property items have no public constructor, so an existing item from the image is taken,
        /// or an uninitialized one is made when the image has none (under Mono a JPEG read back
        /// from a stream has none). Its fields are overwritten and it is stored under the new id.
        /// The id, type, length and value must all be set together.
        /// </summary>
        private static void AddProperty(System.Drawing.Image img, int id, VideoControl.ExifTagTypes type, byte[] value)
        {
            PropertyItem propItem = img.PropertyItems.Length > 0
                ? img.PropertyItems[0]
                : (PropertyItem)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(PropertyItem));
            propItem.Id = id;
            propItem.Type = (short)type;
            propItem.Len = value.Length;
            propItem.Value = value;
            // SetPropertyItem stores the item under its new Id and replaces any entry already
            // using that id. Setting one id twice keeps the last value.
            img.SetPropertyItem(propItem);
        }

        /// <summary>
        /// Brings the pipeline to NULL, since GStreamer must not dispose a playing pipeline, then
        /// drops this object's native references on the pipeline objects. The app source is
        /// cleared too, so a push that arrives before the next pipeline is refused.
        /// </summary>
        public void Release()
        {
            if (_pipeline != null) _pipeline.SetState(Gst.State.Null);
            if (AppSource != null) AppSource.Unref();
            AppSource = null;
            if (AppSink != null) AppSink.Unref();
            if (_pipeline != null) _pipeline.Unref();
            if (GstBus != null) GstBus.Unref();
            if (mSvgOverlay != null) mSvgOverlay.Unref();
            GC.Collect();
        }


        // ------- RECORDING -------
        public event EventHandler<bool> RecordStateChanged;

        public bool IsRecording { get; set; }

        /// <summary>
        /// Builds rec_&lt;timestamp&gt;.ts under the recordings folder from ConnectionManager. The
        /// timestamp has one-second resolution and no colons, so two starts within the same second
        /// produce the same path.
        /// </summary>
        private string GetRecordingPath()
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd-HH_mm_ss");
            string fileName = $"rec_{timestamp}.ts";

            return Path.Combine(
                GDVideoPlayerCommon.ConnectionManager.GetRecordingsPath,
                fileName
            );
        }

        /// <summary>
        /// Logs the pipeline state five times a second for about 5 seconds (25 × 200 ms) on a
        /// background thread. It stops early if the pipeline is cleared, and holds its own
        /// reference, so a pipeline released meanwhile is still there to be asked.
        /// </summary>
        private void StartStateWatcher()
        {
            // The extra Ref keeps the native pipeline alive for the thread. The matching Unref in
            // the finally runs once, however the loop ends.
            Gst.Element pipeline = (Gst.Element)_pipeline.Ref();
            new System.Threading.Thread(() =>
            {
                try
                {
                    for (int i = 0; i < 25; i++) // ~5 seconds
                    {
                        // The check reads the field, not the local reference. The loop stops
                        // whenever this object has no pipeline at that moment, even though the
                        // local reference is still valid.
                        if (_pipeline == null)
                            return;

                        Gst.State cur, pending;
                        // The timeout is in nanoseconds: 50 × 1000 × 1000 = 50,000,000 ns = 50 ms,
                        // so one pass can take about 250 ms including the sleep.
                        var r = pipeline.GetState(out cur, out pending, 50 * 1000 * 1000); // 50ms
                        Dbg.WriteLine($"[STATE] GetState ret={r} cur={cur} pending={pending}");
                        System.Threading.Thread.Sleep(200);
                    }
                }
                catch (Exception ex)
                {
                    Dbg.WriteLine("[STATE] watcher exception: " + ex);
                }
                finally
                {
                    pipeline.Unref();
                }
            })
            { IsBackground = true, Name = "GstStateWatcher" }.Start();
        }

        /// <summary>
        /// Counts buffers passing a named element's static pad and logs every 200th. The counter
        /// lives in the closure, so each probe keeps its own count. A missing element or pad is
        /// only logged, and returning Ok lets every buffer through unchanged.
        /// </summary>
        private void AttachFlowProbe(string elementName, string padName)
        {
            try
            {
                var el = ((Gst.Bin)_pipeline).GetByName(elementName);
                if (el == null) { Dbg.WriteLine("[PROBE] element not found: " + elementName); return; }

                var pad = el.GetStaticPad(padName);
                if (pad == null) { Dbg.WriteLine("[PROBE] pad not found: " + elementName + "." + padName); return; }

                long count = 0;

                pad.AddProbe(Gst.PadProbeType.Buffer, (p, info) =>
                {
                    count++;
                    if (count % 200 == 0)  // print every 200 buffers
                        Dbg.WriteLine($"[PROBE] {elementName}.{padName} buffers={count}");
                    return Gst.PadProbeReturn.Ok;
                });

                Dbg.WriteLine("[PROBE] attached buffer probe to " + elementName + "." + padName);
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[PROBE] exception: " + ex);
            }
        }

        /// <summary>
        /// Handles only the first sample per pipeline that carries width and height: it stores the
        /// size, raises ResolutionChanged and unsubscribes itself. If the caps lack either field,
        /// it stays subscribed and tries again on the next sample.
        /// </summary>
        private void OnNewSample(object sender, NewSampleArgs args)
        {
            try
            {
                // The flag also covers a callback already running when the handler is removed, so
                // the event fires at most once per pipeline.
                if (_resolutionPrimed)
                    return;

                Gst.App.AppSink sink = (Gst.App.AppSink)sender;
                using (var s = sink.PullSample())
                {
                    // A null pull, such as at end of stream, ends this call without unsubscribing.
                    if (s == null) return;

                    using (var caps = s.Caps)
                    {
                        var st = caps.GetStructure(0);
                        int w, h;
                        if (st.GetInt("width", out w) && st.GetInt("height", out h))
                        {
                            _width = w;
                            _height = h;
                            _resolutionPrimed = true;

                            onResolutionChanged(EventArgs.Empty);

                            // stop listening after we got initial resolution
                            sink.NewSample -= OnNewSample;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[RES] OnNewSample exception: " + ex);
            }
        }

        /// <summary>
        /// With the valve dropping, points the file sink at the idle file, cycles the sink from
        /// NULL to PLAYING, then opens and at once closes the valve. It ends with drop set to true,
        /// the same closed state SetPipeline sets. If the pipeline, valve or file sink is missing,
        /// it only logs.
        /// </summary>
        private void KickRecordingBranchOnce()
        {
            try
            {
                if (_pipeline == null || _recValve == null || _recFileSink == null)
                {
                    Dbg.WriteLine("[REC-KICK] Skip: pipeline/recvalve/recfilesink missing");
                    return;
                }

                Dbg.WriteLine("[REC-KICK] Starting kick...");

                // write to idle file
                string idleDir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "GD_VideoPlayer");
                // The idle file lives in the per-user local application data folder.
                // CreateDirectory does nothing when the folder already exists.
                System.IO.Directory.CreateDirectory(idleDir);
                string idlePath = System.IO.Path.Combine(idleDir, "idle_recording.ts");

                _recFileSink.SetProperty("location", new GLib.Value(idlePath));
                Dbg.WriteLine("[REC-KICK] idle location=" + idlePath);

                // close branch valve (drop)
                _recValve.SetProperty("drop", new GLib.Value(true));
                Dbg.WriteLine("[REC-KICK] drop=true");

                // reset filesink
                var r1 = _recFileSink.SetState(Gst.State.Null);
                Dbg.WriteLine("[REC-KICK] recfilesink SetState(NULL) -> " + r1.ToString());

                var r2 = _recFileSink.SetState(Gst.State.Playing);
                Dbg.WriteLine("[REC-KICK] recfilesink SetState(PLAYING) -> " + r2.ToString());

                // open briefly, then close again
                _recValve.SetProperty("drop", new GLib.Value(false));
                Dbg.WriteLine("[REC-KICK] drop=false (briefly)");

                // No wait separates this write from the drop=false just before it, so whether any
                // buffer reaches the idle file in between depends on streaming-thread timing.
                _recValve.SetProperty("drop", new GLib.Value(true));
                Dbg.WriteLine("[REC-KICK] drop=true (stop)");

                Dbg.WriteLine("[REC-KICK] Kick done.");
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[REC-KICK] Exception: " + ex);
            }
        }
        /// <summary>
        /// Tears down any existing pipeline, parses the new one, then looks up the elements found
        /// by name: "appsink", "source", "overlay", "recvalve", "recfilesink", "demux" and the
        /// probe targets. After that it installs bus handlers and starts playback. Recording
        /// always ends up off afterwards.
        /// </summary>
        public void SetPipeline(string gstPipeline, bool initialInit)
        {
            Dbg.WriteLine("========== SetPipeline ==========");
            Dbg.WriteLine($"initialInit={initialInit}");
            Dbg.WriteLine("Pipeline:");
            Dbg.WriteLine(gstPipeline);

            // ---------- TEARDOWN ----------
            try
            {
                // Teardown runs only when a pipeline exists. Recording stops first, so the old
                // file is closed while the valve and sink are still valid. The pipeline then goes
                // to NULL before its bus handlers are detached and references dropped.
                if (_pipeline != null)
                {
                    Dbg.WriteLine("[SetPipeline] Existing pipeline detected -> stopping...");

                    try
                    {
                        if (IsRecording)
                        {
                            Dbg.WriteLine("[SetPipeline] Was recording -> RecordDisable() before teardown");
                            RecordDisable(); // stop writing into old file
                        }
                    }
                    catch (Exception ex)
                    {
                        Dbg.WriteLine("[SetPipeline] RecordDisable during teardown exception: " + ex);
                    }

                    try
                    {
                        var r = _pipeline.SetState(Gst.State.Null);
                        Dbg.WriteLine("[SetPipeline] old pipeline SetState(NULL) -> " + r.ToString());
                    }
                    catch (Exception ex)
                    {
                        Dbg.WriteLine("[SetPipeline] old pipeline SetState(NULL) exception: " + ex);
                    }

                    try
                    {
                        if (GstBus != null)
                        {
                            Dbg.WriteLine("[SetPipeline] Removing bus handlers...");
                            // Each detach step is wrapped separately, so one failure doesn't skip
                            // the rest.
                            try { GstBus.Message -= Bus_Message; } catch { }
                            try { GstBus.SyncMessage -= Bus_SyncMessage; } catch { }
                            try { GstBus.RemoveSignalWatch(); } catch { }
                            try { GstBus.Unref(); } catch { }
                            GstBus = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Dbg.WriteLine("[SetPipeline] Bus teardown exception: " + ex);
                    }

                    try { _pipeline.Unref(); } catch { }
                    // Every element field is nulled with the pipeline, so a later call finds no
                    // element rather than one from the old pipeline.
                    _pipeline = null;
                    AppSource = null;
                    AppSink = null;
                    VideoSink = null;
                    mSvgOverlay = null;
                    _recValve = null;
                    _recFileSink = null;
                    _currentRecordPath = null;

                    Dbg.WriteLine("[SetPipeline] Teardown complete.");
                }
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[SetPipeline] General teardown exception: " + ex);
            }

            // ---------- NEW PIPELINE ----------
            try
            {
                // Parse.Launch throws on a syntax error or a missing plugin. The catches below log
                // it, show a message box and return, leaving _pipeline null. On that path
                // IsRecording is not reset and RecordStateChanged is not raised.
                _pipeline = Gst.Parse.Launch(gstPipeline);
                Dbg.WriteLine("[SetPipeline] Parse.Launch OK");
                // The demux hook and the probes are attached before any state change, so the first
                // pads and buffers are already seen.
                HookDemuxPadAdded();
                AttachFlowProbe("rtpmp2tdepay0", "src");
                AttachFlowProbe("d3d11upload0", "src");


                // Optional: enumerate elements for sanity
                try
                {
                    var bin = (Gst.Bin)_pipeline;
                    Dbg.WriteLine("---- Pipeline elements (top-level) ----");
                    foreach (var child in bin.Children)
                    {
                        var el = child as Gst.Element;
                        if (el != null)
                            Dbg.WriteLine($"Element: {el.Name}  Type: {el.GetType()}");
                    }
                    Dbg.WriteLine("--------------------------------------");
                }
                catch (Exception ex)
                {
                    Dbg.WriteLine("[SetPipeline] Enumerating elements failed: " + ex);
                }
            }
            catch (GException ex)
            {
                Dbg.WriteLine("[SetPipeline] GException during Parse.Launch:");
                Dbg.WriteLine(ex.ToString());
                Dbg.WriteLine("[SetPipeline] Pipeline was:");
                Dbg.WriteLine(gstPipeline);

                System.Windows.Forms.MessageBox.Show(
                    String.Format("Gstreamer pipeline failure, or missing plugins.\n{0}", ex));
                return;
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[SetPipeline] Exception during Parse.Launch:");
                Dbg.WriteLine(ex.ToString());
                Dbg.WriteLine("[SetPipeline] Pipeline was:");
                Dbg.WriteLine(gstPipeline);

                System.Windows.Forms.MessageBox.Show(
                    String.Format("Gstreamer pipeline failure, or missing plugins.\n{0}", ex));
                return;
            }

            // ---------- APPSINK ----------
            try
            {
                Gst.Element appSinkEl = ((Gst.Bin)_pipeline).GetByName("appsink");
                if (appSinkEl == null)
                {
                    Dbg.WriteLine("[SetPipeline] ERROR: appsink named 'appsink' not found");
                    System.Windows.Forms.MessageBox.Show(
                        "Wrong pipeline definition. Missing 'appsink name=appsink' as output.");
                }
                else
                {
                    Dbg.WriteLine("[SetPipeline] Found appsink 'appsink'");
                    // The named element is wrapped as an AppSink through its native handle.
                    AppSink = new Gst.App.AppSink(appSinkEl.Handle);

                    // EmitSignals must be true for NewSample to fire. Drop with MaxBuffers 1 keeps
                    // only the newest buffer, and Sync false passes buffers on without waiting for
                    // the clock.
                    AppSink.EmitSignals = true;
                    AppSink.Drop = true;
                    AppSink.MaxBuffers = 1;
                    AppSink.Sync = false;

                    // Hook lightweight handler (just notify resolution, nothing else); each
                    // pipeline reports its own first frame size.
                    _resolutionPrimed = false;
                    AppSink.NewSample += OnNewSample;

                    Dbg.WriteLine("[SetPipeline] appsink configured: EmitSignals=false Drop=true MaxBuffers=1 Sync=false");
                }
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[SetPipeline] AppSink setup exception: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Wrong pipeline definition. Missing 'appsink name=appsink' as output.");
            }

            // ---------- APPSRC / OVERLAY ----------
            try
            {
                Gst.Element sourceEl = ((Gst.Bin)_pipeline).GetByName("source");
                if (sourceEl == null)
                    Dbg.WriteLine("[SetPipeline] appsrc named 'source' not found");
                else
                    AppSource = new Gst.App.AppSrc(sourceEl.Handle);

                // The overlay found here receives later SvgData, SvgWidth and SvgHeight writes.
                mSvgOverlay = ((Gst.Bin)_pipeline).GetByName("overlay");
                if (mSvgOverlay == null)
                    Dbg.WriteLine("[SetPipeline] overlay named 'overlay' not found");
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[SetPipeline] AppSrc/overlay setup exception: " + ex);
            }

            // ---------- RECORDING ELEMENTS ----------
            try
            {
                _recValve = ((Gst.Bin)_pipeline).GetByName("recvalve");
                _recFileSink = ((Gst.Bin)_pipeline).GetByName("recfilesink");

                Dbg.WriteLine($"[REC] recvalve found: {_recValve != null}");
                Dbg.WriteLine($"[REC] recfilesink found: {_recFileSink != null}");

                if (_recValve != null)
                {
                    _recValve.SetProperty("drop", new GLib.Value(true)); // close by default
                    Dbg.WriteLine("[REC] recvalve.drop=true (initial, not recording)");
                }

                if (_recFileSink != null)
                {
                    // Initial dummy location so recfilesink has a valid file
                    string idleDir = System.IO.Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        "GD_VideoPlayer");
                    System.IO.Directory.CreateDirectory(idleDir);
                    // The same LocalApplicationData\GD_VideoPlayer\idle_recording.ts path is built
                    // here, in KickRecordingBranchOnce and in RecordDisable, so all three must
                    // change together.
                    string idlePath = System.IO.Path.Combine(idleDir, "idle_recording.ts");

                    _recFileSink.SetProperty("location", new GLib.Value(idlePath));
                    Dbg.WriteLine("[REC] recfilesink.location set to idle file: " + idlePath);
                }
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[REC] recording init failed: " + ex);
            }

            // ---------- BUS ----------
            try
            {
                GstBus = _pipeline.Bus;

                // Message is delivered through the GLib main context. SyncMessage runs on the
                // thread that posts the message, which is where a sink's window-handle request has
                // to be answered.
                GstBus.AddSignalWatch();
                GstBus.Message += Bus_Message;  // ASYNC handler only

                GstBus.EnableSyncMessageEmission();
                GstBus.SyncMessage += Bus_SyncMessage;

                Dbg.WriteLine("[SetPipeline] Bus watch installed");
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[SetPipeline] Bus setup exception: " + ex);
            }

            // ---------- START PIPELINE ----------
            try
            {
                // The pipeline steps NULL, READY, PLAYING in turn. A change that completes
                // asynchronously returns Async here, and the watcher started next logs how it
                // settles.
                var r = _pipeline.SetState(Gst.State.Null);
                Dbg.WriteLine("[SetPipeline] SetState(NULL) -> " + r.ToString());

                r = _pipeline.SetState(Gst.State.Ready);
                Dbg.WriteLine("[SetPipeline] SetState(READY) -> " + r.ToString());

                r = _pipeline.SetState(Gst.State.Playing);
                Dbg.WriteLine("[SetPipeline] SetState(PLAYING) -> " + r.ToString());
                StartStateWatcher();
                // The kick runs after PLAYING has been requested, so the file sink is cycled
                // inside a pipeline that is already starting.
                KickRecordingBranchOnce();
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[SetPipeline] SetState exception: " + ex);
            }

            // ---------- RECORDING DEFAULT STATE ----------
            IsRecording = false;
            try
            {
                // Listeners hear that recording is off after every successful parse, even when it
                // already was.
                RecordStateChanged?.Invoke(this, false);
                Dbg.WriteLine("[REC] RecordStateChanged(false) invoked (connect)");
            }
            catch (Exception ex) { Dbg.WriteLine("[REC] RecordStateChanged invoke failed: " + ex); }

            Dbg.WriteLine("========== SetPipeline DONE ==========");
        }

        /// <summary>
        /// Returns false with no pipeline or recording element, and true with no change when
        /// already recording. Order matters: the valve drops first so no buffer reaches the sink
        /// mid-switch, the sink goes to NULL so its location can change, and it returns to PLAYING
        /// before the valve opens. An exception is logged, returns false and leaves IsRecording
        /// unchanged.
        /// </summary>
        public bool RecordEnable()
        {
            try
            {
                Dbg.WriteLine("[REC] RecordEnable clicked");

                if (_pipeline == null)
                {
                    Dbg.WriteLine("[REC] RecordEnable: pipeline is null");
                    return false;
                }
                if (_recValve == null || _recFileSink == null)
                {
                    Dbg.WriteLine("[REC] RecordEnable: recvalve/recfilesink not found");
                    return false;
                }

                if (IsRecording)
                {
                    Dbg.WriteLine("[REC] RecordEnable: already recording");
                    return true;
                }

                string path = GetRecordingPath();

                // ensure directory exists
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

                Dbg.WriteLine("[REC] RecordEnable: path=" + path);

                // 1) close valve first (stop data to file branch)
                _recValve.SetProperty("drop", new GLib.Value(true));
                Dbg.WriteLine("[REC] RecordEnable: recvalve.drop=true (pause)");

                // 2) reset filesink to NULL
                var r1 = _recFileSink.SetState(Gst.State.Null);
                Dbg.WriteLine("[REC] RecordEnable: recfilesink SetState(NULL) -> " + r1.ToString());

                // 3) set new location while NULL
                _recFileSink.SetProperty("location", new GLib.Value(path));
                Dbg.WriteLine("[REC] RecordEnable: recfilesink.location set");

                // 4) start filesink
                var r2 = _recFileSink.SetState(Gst.State.Playing);
                Dbg.WriteLine("[REC] RecordEnable: recfilesink SetState(PLAYING) -> " + r2.ToString());

                // 5) open valve (start writes)
                _recValve.SetProperty("drop", new GLib.Value(false));
                Dbg.WriteLine("[REC] RecordEnable: recvalve.drop=false (writing)");

                // State is committed and the event raised only after every step has succeeded.
                _currentRecordPath = path;
                IsRecording = true;

                RecordStateChanged?.Invoke(this, true);
                return true;
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[REC] RecordEnable exception: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false with no pipeline or elements, and true as a no-op when not recording.
        /// Closing the valve before setting the sink to NULL stops new writes before the file is
        /// closed. The sink is left in NULL on the idle path, and RecordEnable sets NULL again
        /// before starting.
        /// </summary>
        public bool RecordDisable()
        {
            try
            {
                Dbg.WriteLine("[REC] RecordDisable clicked");

                if (_pipeline == null)
                {
                    Dbg.WriteLine("[REC] RecordDisable: pipeline is null");
                    return false;
                }
                if (_recValve == null || _recFileSink == null)
                {
                    Dbg.WriteLine("[REC] RecordDisable: recvalve/recfilesink not found");
                    return false;
                }
                if (!IsRecording)
                {
                    Dbg.WriteLine("[REC] RecordDisable: not recording (noop)");
                    return true;
                }

                // 1) close valve (stop writing)
                _recValve.SetProperty("drop", new GLib.Value(true));
                Dbg.WriteLine("[REC] RecordDisable: recvalve.drop=true (stop writing)");

                // 2) flush/close file safely
                var r1 = _recFileSink.SetState(Gst.State.Null);
                Dbg.WriteLine("[REC] RecordDisable: recfilesink SetState(NULL) -> " + r1.ToString());
                Dbg.WriteLine("[REC] RecordDisable: closed file " + _currentRecordPath);

                // 3) reset filesink location to idle file (for next recording)
                try
                {
                    string idleDir = System.IO.Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        "GD_VideoPlayer");
                    System.IO.Directory.CreateDirectory(idleDir);

                    string idlePath = System.IO.Path.Combine(idleDir, "idle_recording.ts");
                    _recFileSink.SetProperty("location", new GLib.Value(idlePath));
                    Dbg.WriteLine("[REC] RecordDisable: recfilesink.location reset to idle file");
                }
                catch (Exception ex2)
                {
                    Dbg.WriteLine("[REC] RecordDisable: failed to reset idle location: " + ex2);
                }

                // A failed idle-path reset is only logged: recording still ends and the method
                // still returns true.
                IsRecording = false;
                RecordStateChanged?.Invoke(this, false);
                return true;
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[REC] RecordDisable exception: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Logs each pad the element named "demux" adds, with its caps; it links nothing. The pad
        /// is read by reflection from the args' NewPad property, and when that property is absent
        /// the handler logs a null pad.
        /// </summary>
        private void HookDemuxPadAdded()
        {
            try
            {
                var demux = ((Gst.Bin)_pipeline).GetByName("demux");
                if (demux == null) { Dbg.WriteLine("[DEMUX] demux not found"); return; }

                demux.PadAdded += (sender, args) =>
                {
                    try
                    {
                        // NewPad exists in the args, but type name varies across binding versions.
                        // Use reflection to fetch props without hard compile dependency.
                        Gst.Pad pad = null;

                        // Try common property names
                        var t = args.GetType();
                        var pNewPad = t.GetProperty("NewPad");
                        if (pNewPad != null) pad = pNewPad.GetValue(args) as Gst.Pad;

                        if (pad == null)
                        {
                            Dbg.WriteLine("[DEMUX] PadAdded: pad is null");
                            return;
                        }

                        string caps = "<no caps>";
                        try
                        {
                            // CurrentCaps is null before negotiation, so the pad is queried for
                            // the caps it could produce instead. Any failure leaves "<no caps>".
                            var c = pad.CurrentCaps ?? pad.QueryCaps(null);
                            if (c != null) caps = c.ToString();
                        }
                        catch { }

                        Dbg.WriteLine("[DEMUX] PadAdded: " + pad.Name + " caps=" + caps);
                    }
                    catch (Exception ex)
                    {
                        Dbg.WriteLine("[DEMUX] PadAdded exception: " + ex);
                    }
                };

                Dbg.WriteLine("[DEMUX] PadAdded hook installed");
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[DEMUX] hook exception: " + ex);
            }
        }


        /// <summary>
        /// Returns false when GStreamer failed to initialise, the array is null or no appsrc was
        /// found; an empty array returns true without pushing. Otherwise the bytes go into a new
        /// Gst.Buffer, which is pushed to the appsrc and then disposed. Any flow result other than
        /// Ok, such as Flushing, gives false.
        /// </summary>
        public bool PushBuffer(byte[] dataBuffer)
        {
            if (!IsInitialized) return false;
            if (dataBuffer == null) return false;
            if (AppSource == null) return false;

            if (dataBuffer.Length > 0)
            {
                using (var buffer = new Gst.Buffer(dataBuffer))
                {
                    MapInfo info;
                    buffer.Map(out info, MapFlags.Write);
                    info.Data = dataBuffer;
                    buffer.Unmap(info);

                    var ret = AppSource.PushBuffer(buffer);
                    if (ret != Gst.FlowReturn.Ok) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Logs a fixed set of message types with the source element's name, or "&lt;null&gt;";
        /// every other type is ignored. A parse failure is caught so one bad message doesn't stop
        /// the handler, and RetVal is set to true on every path.
        /// </summary>
        private void Bus_Message(object o, MessageArgs args)
        {
            var msg = args.Message;
            var src = msg.Src != null ? msg.Src.Name : "<null>";

            try
            {
                switch (msg.Type)
                {
                    case Gst.MessageType.Error:
                        {
                            GLib.GException gerr;
                            string dbg;
                            msg.ParseError(out gerr, out dbg);
                            Dbg.WriteLine($"[BUS][ERROR] src={src} err={gerr} dbg={dbg}");
                            break;
                        }
                    case Gst.MessageType.Warning:
                        {
                            IntPtr gerr;
                            string dbg;
                            msg.ParseWarning(out gerr, out dbg);
                            Dbg.WriteLine($"[BUS][WARN] src={src} warn={gerr} dbg={dbg}");
                            break;
                        }
                    case Gst.MessageType.StateChanged:
                        {
                            Gst.State oldS, newS, pending;
                            msg.ParseStateChanged(out oldS, out newS, out pending);
                            Dbg.WriteLine($"[BUS][STATE] src={src} {oldS}->{newS} pending={pending}");
                            break;
                        }
                    case Gst.MessageType.AsyncDone:
                        Dbg.WriteLine($"[BUS][ASYNC_DONE] src={src}");
                        break;
                    case Gst.MessageType.Latency:
                        Dbg.WriteLine($"[BUS][LATENCY] src={src} (latency reconfig)");
                        break;
                    case Gst.MessageType.NewClock:
                        Dbg.WriteLine($"[BUS][NEW_CLOCK] src={src}");
                        break;
                    case Gst.MessageType.StreamStart:
                        Dbg.WriteLine($"[BUS][STREAM_START] src={src}");
                        break;
                    case Gst.MessageType.Eos:
                        Dbg.WriteLine($"[BUS][EOS] src={src}");
                        break;
                    case Gst.MessageType.Qos:
                        Dbg.WriteLine($"[BUS][QOS] src={src}");
                        break;
                    case Gst.MessageType.Element:
                        Dbg.WriteLine($"[BUS][ELEMENT] src={src} {msg.ToString()}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Dbg.WriteLine("[BUS] exception while parsing message: " + ex);
            }

            args.RetVal = true;
        }
        /// <summary>
        /// Runs on the posting thread, where the prepare-window-handle request must be answered
        /// before the sink continues. Every other sync message is ignored.
        /// </summary>
        private void Bus_SyncMessage(object o, Gst.SyncMessageArgs args)
        {
            if (Gst.Video.Global.IsVideoOverlayPrepareWindowHandleMessage(args.Message))
            {
                Dbg.WriteLine("Bus_SyncMessage: Message prepare window handle received by: " + args.Message.Src.Name + " " + args.Message.Src.GetType().ToString());
                if (args.Message.Src != null)
                {
                    try
                    {
                        // Sinks without a force-aspect-ratio property throw
                        // PropertyNotFoundException, which is ignored so the window handle is
                        // still assigned.
                        args.Message.Src["force-aspect-ratio"] = true;
                    }
                    catch (Gst.PropertyNotFoundException)
                    {
                        //do nothing
                    }

                    try
                    {
                        // Wraps the source element as a VideoOverlay, gives it the stored window
                        // handle, and tells it to handle window events itself. A failure here is
                        // only logged.
                        Gst.Video.VideoOverlayAdapter adapter = new Gst.Video.VideoOverlayAdapter(args.Message.Src.Handle);
                        adapter.WindowHandle = WindowHandle;
                        adapter.HandleEvents(true);
                        Dbg.WriteLine("Bus_SyncMessage: Handle passed to adapter: " + WindowHandle.ToString());
                    }
                    catch (Exception e)
                    {
                        Dbg.WriteLine("Bus_SyncMessage: Exception Thrown (overlay stage): " + e.Message);
                    }
                }
            }
        }
    }
}
