// Stand-in for the GStreamer C# binding (namespaces Gst.App and Gst.Video): each member calls the
// real GStreamer 1.x libraries by P/Invoke.
using System;
using System.Runtime.InteropServices;

namespace Gst.App
{
    /// <summary>
    /// In gstreamer-sharp NewSampleArgs is GLib.SignalArgs, whose RetVal a handler can set; this
    /// stub's plain EventArgs leaves handlers no way to change the flow result.
    /// </summary>
    public class AppSrc : Element
    {
        public AppSrc(IntPtr raw) : base(raw, false) { }

        /// <summary>
        /// GStreamer takes a reference of its own, so the caller still disposes its wrapper.
        /// </summary>
        public FlowReturn PushBuffer(Buffer buffer)
        {
            return gst_app_src_push_buffer(Handle, Native.gst_mini_object_ref(buffer.Handle));
        }

        [DllImport("libgstapp-1.0.so.0")] private static extern FlowReturn gst_app_src_push_buffer(IntPtr appsrc, IntPtr buffer);
    }

    public class NewSampleArgs : EventArgs
    {
    }

    public class AppSink : Gst.Base.BaseSink
    {
        private const string AppLib = "libgstapp-1.0.so.0";

        public AppSink(IntPtr raw) : base(raw, false) { }

        public Sample PullSample()
        {
            return Sample.Wrap(gst_app_sink_pull_sample(Handle));
        }

        /// <summary>
        /// gstreamer-sharp's AppSink can also read EmitSignals, Drop and MaxBuffers; this stub only
        /// sets them, each value going straight to libgstapp.
        /// </summary>
        public bool EmitSignals
        {
            set { gst_app_sink_set_emit_signals(Handle, value); }
        }

        public bool Drop
        {
            set { gst_app_sink_set_drop(Handle, value); }
        }

        public uint MaxBuffers
        {
            set { gst_app_sink_set_max_buffers(Handle, value); }
        }

        /// <summary>
        /// The "new-sample" signal, emitted while EmitSignals is on; it answers GST_FLOW_OK.
        /// </summary>
        public event EventHandler<NewSampleArgs> NewSample
        {
            add
            {
                AddSignalHandler("new-sample", value, false, raw =>
                {
                    GetSignalHandler<EventHandler<NewSampleArgs>>("new-sample")?.Invoke(this, new NewSampleArgs());
                    return (int)FlowReturn.Ok;
                });
            }
            remove { RemoveSignalHandler("new-sample", value); }
        }

        [DllImport(AppLib)] private static extern IntPtr gst_app_sink_pull_sample(IntPtr appsink);
        [DllImport(AppLib)] private static extern void gst_app_sink_set_emit_signals(IntPtr appsink, bool emit);
        [DllImport(AppLib)] private static extern void gst_app_sink_set_drop(IntPtr appsink, bool drop);
        [DllImport(AppLib)] private static extern void gst_app_sink_set_max_buffers(IntPtr appsink, uint max);
    }
}

namespace Gst.Video
{
    public static class Global
    {
        public static bool IsVideoOverlayPrepareWindowHandleMessage(Message msg)
        {
            return gst_is_video_overlay_prepare_window_handle_message(msg.Handle);
        }

        [DllImport("libgstvideo-1.0.so.0")] private static extern bool gst_is_video_overlay_prepare_window_handle_message(IntPtr msg);
    }

    /// <summary>
    /// The GstVideoOverlay interface of an element such as a video sink.
    /// </summary>
    public class VideoOverlayAdapter : GLib.Object
    {
        private const string VideoLib = "libgstvideo-1.0.so.0";

        public VideoOverlayAdapter(IntPtr raw) : base(raw, false) { }

        public IntPtr WindowHandle
        {
            set { gst_video_overlay_set_window_handle(Handle, value); }
        }

        public void HandleEvents(bool handleEvents)
        {
            gst_video_overlay_handle_events(Handle, handleEvents);
        }

        [DllImport(VideoLib)] private static extern void gst_video_overlay_set_window_handle(IntPtr overlay, IntPtr handle);
        [DllImport(VideoLib)] private static extern void gst_video_overlay_handle_events(IntPtr overlay, bool handleEvents);
    }
}
