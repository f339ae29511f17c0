// Stand-in for the GStreamer C# binding (namespaces Gst and Gst.Base): each member calls the real
// GStreamer 1.x libraries by P/Invoke.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GLib;

namespace Gst
{
    public enum State
    {
        VoidPending = 0,
        Null = 1,
        Ready = 2,
        Paused = 3,
        Playing = 4,
    }

    public enum StateChangeReturn
    {
        Failure = 0,
        Success = 1,
        Async = 2,
        NoPreroll = 3,
    }

    public enum FlowReturn
    {
        Ok = 0,
        NotLinked = -1,
        Flushing = -2,
        Eos = -3,
        NotNegotiated = -4,
        Error = -5,
        NotSupported = -6,
    }

    [Flags]
    public enum MessageType : uint
    {
        Eos = 1 << 0,
        Error = 1 << 1,
        Warning = 1 << 2,
        StateChanged = 1 << 6,
        NewClock = 1 << 11,
        Element = 1 << 15,
        Latency = 1 << 19,
        AsyncDone = 1 << 21,
        Qos = 1 << 24,
        StreamStart = 1 << 28,
    }

    [Flags]
    public enum MapFlags
    {
        Read = 1 << 0,
        Write = 1 << 1,
    }

    [Flags]
    public enum PadProbeType
    {
        Buffer = 1 << 4,
    }

    public enum PadProbeReturn
    {
        Drop = 0,
        Ok = 1,
        Remove = 2,
        Pass = 3,
        Handled = 4,
    }

    public delegate PadProbeReturn PadProbeCallback(Pad pad, PadProbeInfo info);

    public class PropertyNotFoundException : Exception
    {
        public PropertyNotFoundException(string name) : base("Property not found: " + name) { }
    }

    public static class Application
    {
        public static void Init()
        {
            Native.gst_init(IntPtr.Zero, IntPtr.Zero);
            // Mono waits at exit for every native thread that once called into managed code, and
            // GLib keeps an idle pooled streaming thread for 15 s; one second lets the program end
            // soon after its pipeline stops.
            GLib.Native.g_thread_pool_set_max_idle_time(1000);
        }
    }

    public static class Parse
    {
        /// <summary>
        /// Returns a Bin when the parsed element is one; a parse error throws GException.
        /// </summary>
        public static Element Launch(string pipelineDescription)
        {
            IntPtr raw = Native.gst_parse_launch(pipelineDescription, out IntPtr error);
            if (raw != IntPtr.Zero)
            {
                // The new element is floating: sinking it makes it this wrapper's reference.
                GLib.Native.g_object_ref_sink(raw);
            }
            if (error != IntPtr.Zero)
            {
                if (raw != IntPtr.Zero)
                {
                    GLib.Native.g_object_unref(raw);
                }
                throw new GException(error);
            }
            return (Element)Object.Wrap(raw, true);
        }
    }

    public class Object : GLib.Object
    {
        internal Object(IntPtr raw, bool owned) : base(raw, owned) { }

        /// <summary>
        /// Wraps a GstObject as the most specific of Bin, Element and Object; null stays null.
        /// </summary>
        internal static Object Wrap(IntPtr raw, bool owned)
        {
            if (raw == IntPtr.Zero)
            {
                return null;
            }
            // Only Bin and Element are told apart here, so a sink comes back as plain Element and
            // a pad as plain Object, and a cast to Gst.Base.BaseSink or Pad then throws
            // InvalidCastException; the binding instead wraps each object in the managed class
            // registered for its GType.
            if (GLib.Native.g_type_check_instance_is_a(raw, Native.gst_bin_get_type()))
            {
                return new Bin(raw, owned);
            }
            if (GLib.Native.g_type_check_instance_is_a(raw, Native.gst_element_get_type()))
            {
                return new Element(raw, owned);
            }
            return new Object(raw, owned);
        }

        /// <summary>
        /// Takes one more native reference, owned by the returned wrapper.
        /// </summary>
        public Object Ref()
        {
            return Wrap(Handle, false);
        }

        public string Name
        {
            get { return GLib.Native.Utf8(Native.gst_object_get_name(Handle), true); }
        }

        public object this[string property]
        {
            // Only bool, int and string values are converted here and anything else throws
            // ArgumentException, while the binding's GLib.Value also takes types such as double,
            // enums and objects.
            set { SetProperty(property, new GLib.Value(value)); }
        }
    }

    public class PadAddedArgs : EventArgs
    {
        public PadAddedArgs(Pad newPad) { NewPad = newPad; }
        public Pad NewPad { get; }
    }

    public class Element : Object
    {
        internal Element(IntPtr raw, bool owned) : base(raw, owned) { }

        public StateChangeReturn SetState(State state)
        {
            return Native.gst_element_set_state(Handle, state);
        }

        public StateChangeReturn GetState(out State state, out State pending, ulong timeout)
        {
            return Native.gst_element_get_state(Handle, out state, out pending, timeout);
        }

        public Bus Bus
        {
            get
            {
                IntPtr raw = Native.gst_element_get_bus(Handle);
                return raw == IntPtr.Zero ? null : new Bus(raw, true);
            }
        }

        public Pad GetStaticPad(string name)
        {
            IntPtr raw = Native.gst_element_get_static_pad(Handle, name);
            return raw == IntPtr.Zero ? null : new Pad(raw, true);
        }

        /// <summary>
        /// The "pad-added" signal; the pad's wrapper is released when the handlers return.
        /// </summary>
        public event EventHandler<PadAddedArgs> PadAdded
        {
            add
            {
                AddSignalHandler("pad-added", value, true, raw =>
                {
                    using (Pad pad = new Pad(raw, false))
                    {
                        GetSignalHandler<EventHandler<PadAddedArgs>>("pad-added")?.Invoke(this, new PadAddedArgs(pad));
                    }
                    return 0;
                });
            }
            remove { RemoveSignalHandler("pad-added", value); }
        }
    }

    public class Bin : Element
    {
        internal Bin(IntPtr raw, bool owned) : base(raw, owned) { }

        public Element GetByName(string name)
        {
            return (Element)Wrap(Native.gst_bin_get_by_name(Handle, name), true);
        }

        public Element[] Children
        {
            get
            {
                List<Element> children = new List<Element>();
                IntPtr iterator = Native.gst_bin_iterate_elements(Handle);
                GValue item = new GValue();
                // GST_ITERATOR_OK is 1; DONE, RESYNC and ERROR end the walk.
                while (Native.gst_iterator_next(iterator, ref item) == 1)
                {
                    children.Add((Element)Wrap(GLib.Native.g_value_get_object(ref item), false));
                    GLib.Native.g_value_reset(ref item);
                }
                if (item.Type != IntPtr.Zero)
                {
                    GLib.Native.g_value_unset(ref item);
                }
                Native.gst_iterator_free(iterator);
                return children.ToArray();
            }
        }
    }

    public class MessageArgs : EventArgs
    {
        public MessageArgs(Message message) { Message = message; }
        public Message Message { get; }
        public object RetVal { get; set; }
    }

    public class SyncMessageArgs : MessageArgs
    {
        public SyncMessageArgs(Message message) : base(message) { }
    }

    public class Bus : Object
    {
        private static readonly object mainLoopLock = new object();
        private static bool mainLoopRunning;

        internal Bus(IntPtr raw, bool owned) : base(raw, owned) { }

        /// <summary>
        /// The signal watch lives in GLib's default main context, which nothing else iterates in
        /// a Windows Forms program, so a background thread dispatches it. It waits in managed
        /// code, since Mono cannot end a thread blocked in native code when the program exits.
        /// </summary>
        public void AddSignalWatch()
        {
            Native.gst_bus_add_signal_watch(Handle);
            lock (mainLoopLock)
            {
                if (!mainLoopRunning)
                {
                    // The binding's AddSignalWatch only adds the watch and starts no thread, so
                    // there Message events arrive only while something runs a GLib main loop.
                    new System.Threading.Thread(DispatchMainContext) { IsBackground = true, Name = "GLibMainContext" }.Start();
                    mainLoopRunning = true;
                }
            }
        }

        private static void DispatchMainContext()
        {
            while (true)
            {
                while (GLib.Native.g_main_context_iteration(IntPtr.Zero, false))
                {
                }
                System.Threading.Thread.Sleep(20);
            }
        }

        public void RemoveSignalWatch()
        {
            Native.gst_bus_remove_signal_watch(Handle);
        }

        public void EnableSyncMessageEmission()
        {
            Native.gst_bus_enable_sync_message_emission(Handle);
        }

        public event EventHandler<MessageArgs> Message
        {
            add { AddMessageHandler("message", value, message => new MessageArgs(message)); }
            remove { RemoveSignalHandler("message", value); }
        }

        public event EventHandler<SyncMessageArgs> SyncMessage
        {
            add { AddMessageHandler("sync-message", value, message => new SyncMessageArgs(message)); }
            remove { RemoveSignalHandler("sync-message", value); }
        }

        /// <summary>
        /// The message's wrapper is released when the handlers return.
        /// </summary>
        private void AddMessageHandler<T>(string signal, EventHandler<T> handler, Func<Message, T> makeArgs) where T : MessageArgs
        {
            AddSignalHandler(signal, handler, true, raw =>
            {
                using (Message message = new Message(raw, false))
                {
                    GetSignalHandler<EventHandler<T>>(signal)?.Invoke(this, makeArgs(message));
                }
                return 0;
            });
        }
    }

    public class PadProbeInfo
    {
        internal PadProbeInfo(IntPtr raw) { Handle = raw; }
        public IntPtr Handle { get; }
    }

    public class Pad : Object
    {
        internal Pad(IntPtr raw, bool owned) : base(raw, owned) { }

        public Caps CurrentCaps
        {
            get { return Caps.Wrap(Native.gst_pad_get_current_caps(Handle)); }
        }

        public Caps QueryCaps(Caps filter)
        {
            return Caps.Wrap(Native.gst_pad_query_caps(Handle, filter == null ? IntPtr.Zero : filter.Handle));
        }

        public ulong AddProbe(PadProbeType mask, PadProbeCallback callback)
        {
            return Native.gst_pad_add_probe(Handle, mask, Callbacks.WithArgument,
                Callbacks.Alloc((pad, info) => (int)callback(this, new PadProbeInfo(info))), Callbacks.FreeHandle);
        }
    }

    /// <summary>
    /// A GstMiniObject (message, sample, caps, buffer) holding one reference.
    /// </summary>
    public abstract class MiniObject : Opaque
    {
        protected MiniObject(IntPtr raw, bool owned) : base(raw, owned) { }

        protected override void Ref(IntPtr raw) { Native.gst_mini_object_ref(raw); }
        protected override void Free(IntPtr raw) { Native.gst_mini_object_unref(raw); }
    }

    public class Message : MiniObject
    {
        // GstMessage on 64-bit: a 64-byte GstMiniObject, then type, timestamp and src.
        private const int TypeOffset = 64;
        private const int SrcOffset = 80;
        private Object src;

        internal Message(IntPtr raw, bool owned) : base(raw, owned) { }

        public MessageType Type
        {
            get { return (MessageType)Marshal.ReadInt32(Handle, TypeOffset); }
        }

        /// <summary>
        /// The message's source, wrapped once and released with the message.
        /// </summary>
        public Object Src
        {
            get
            {
                if (src == null)
                {
                    src = Object.Wrap(Marshal.ReadIntPtr(Handle, SrcOffset), false);
                }
                return src;
            }
        }

        protected override void Free(IntPtr raw)
        {
            src?.Dispose();
            base.Free(raw);
        }

        public void ParseError(out GException error, out string debug)
        {
            Native.gst_message_parse_error(Handle, out IntPtr rawError, out IntPtr rawDebug);
            error = new GException(rawError);
            debug = GLib.Native.Utf8(rawDebug, true);
        }

        public void ParseWarning(out IntPtr error, out string debug)
        {
            Native.gst_message_parse_warning(Handle, out error, out IntPtr rawDebug);
            debug = GLib.Native.Utf8(rawDebug, true);
        }

        public void ParseStateChanged(out State oldState, out State newState, out State pending)
        {
            Native.gst_message_parse_state_changed(Handle, out oldState, out newState, out pending);
        }

        public override string ToString()
        {
            IntPtr structure = Native.gst_message_get_structure(Handle);
            if (structure == IntPtr.Zero)
            {
                return GLib.Native.Utf8(Native.gst_message_type_get_name(Type), false);
            }
            return GLib.Native.Utf8(Native.gst_structure_to_string(structure), true);
        }
    }

    public class Sample : MiniObject
    {
        internal Sample(IntPtr raw, bool owned) : base(raw, owned) { }

        internal static Sample Wrap(IntPtr raw)
        {
            return raw == IntPtr.Zero ? null : new Sample(raw, true);
        }

        public Caps Caps
        {
            get
            {
                IntPtr raw = Native.gst_sample_get_caps(Handle);
                return raw == IntPtr.Zero ? null : new Caps(raw, false);
            }
        }

        public Buffer Buffer
        {
            get
            {
                IntPtr raw = Native.gst_sample_get_buffer(Handle);
                return raw == IntPtr.Zero ? null : new Buffer(raw, false);
            }
        }
    }

    public class Caps : MiniObject
    {
        internal Caps(IntPtr raw, bool owned) : base(raw, owned) { }

        internal static Caps Wrap(IntPtr raw)
        {
            return raw == IntPtr.Zero ? null : new Caps(raw, true);
        }

        /// <summary>
        /// The structure belongs to the caps and is valid while they are.
        /// </summary>
        public Structure GetStructure(uint index)
        {
            IntPtr raw = Native.gst_caps_get_structure(Handle, index);
            return raw == IntPtr.Zero ? null : new Structure(raw);
        }

        public override string ToString()
        {
            return GLib.Native.Utf8(Native.gst_caps_to_string(Handle), true);
        }
    }

    public class Structure
    {
        private readonly IntPtr handle;

        internal Structure(IntPtr raw) { handle = raw; }

        public bool GetInt(string fieldname, out int value)
        {
            return Native.gst_structure_get_int(handle, fieldname, out value);
        }

        public string GetString(string fieldname)
        {
            return GLib.Native.Utf8(Native.gst_structure_get_string(handle, fieldname), false);
        }
    }

    public class Buffer : MiniObject
    {
        internal Buffer(IntPtr raw, bool owned) : base(raw, owned) { }

        /// <summary>
        /// A new buffer holding a copy of the bytes.
        /// </summary>
        public Buffer(byte[] data) : base(Native.gst_buffer_new_allocate(IntPtr.Zero, (UIntPtr)data.Length, IntPtr.Zero), true)
        {
            Native.gst_buffer_fill(Handle, UIntPtr.Zero, data, (UIntPtr)data.Length);
        }

        public bool Map(out MapInfo info, MapFlags flags)
        {
            return Native.gst_buffer_map(Handle, out info, flags);
        }

        public void Unmap(MapInfo info)
        {
            Native.gst_buffer_unmap(Handle, ref info);
        }
    }

    /// <summary>
    /// The native GstMapInfo; Data copies the mapped bytes out, or copies bytes into them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MapInfo
    {
#pragma warning disable 169
        private IntPtr memory;
        private MapFlags flags;
        private IntPtr data;
        private UIntPtr size;
        private UIntPtr maxsize;
        private IntPtr userData0, userData1, userData2, userData3;
        private IntPtr reserved0, reserved1, reserved2, reserved3;
#pragma warning restore 169

        public byte[] Data
        {
            get
            {
                byte[] bytes = new byte[(int)size];
                Marshal.Copy(data, bytes, 0, bytes.Length);
                return bytes;
            }
            set
            {
                Marshal.Copy(value, 0, data, Math.Min(value.Length, (int)size));
            }
        }
    }

    internal static class Native
    {
        private const string GstLib = "libgstreamer-1.0.so.0";

        [DllImport(GstLib)] internal static extern void gst_init(IntPtr argc, IntPtr argv);
        [DllImport(GstLib)] internal static extern IntPtr gst_parse_launch(string description, out IntPtr error);
        [DllImport(GstLib)] internal static extern IntPtr gst_bin_get_type();
        [DllImport(GstLib)] internal static extern IntPtr gst_element_get_type();
        [DllImport(GstLib)] internal static extern IntPtr gst_object_get_name(IntPtr obj);
        [DllImport(GstLib)] internal static extern StateChangeReturn gst_element_set_state(IntPtr element, State state);
        [DllImport(GstLib)] internal static extern StateChangeReturn gst_element_get_state(IntPtr element, out State state, out State pending, ulong timeout);
        [DllImport(GstLib)] internal static extern IntPtr gst_element_get_bus(IntPtr element);
        [DllImport(GstLib)] internal static extern IntPtr gst_element_get_static_pad(IntPtr element, string name);
        [DllImport(GstLib)] internal static extern IntPtr gst_bin_get_by_name(IntPtr bin, string name);
        [DllImport(GstLib)] internal static extern IntPtr gst_bin_iterate_elements(IntPtr bin);
        [DllImport(GstLib)] internal static extern int gst_iterator_next(IntPtr iterator, ref GValue item);
        [DllImport(GstLib)] internal static extern void gst_iterator_free(IntPtr iterator);
        [DllImport(GstLib)] internal static extern void gst_bus_add_signal_watch(IntPtr bus);
        [DllImport(GstLib)] internal static extern void gst_bus_remove_signal_watch(IntPtr bus);
        [DllImport(GstLib)] internal static extern void gst_bus_enable_sync_message_emission(IntPtr bus);
        [DllImport(GstLib)] internal static extern IntPtr gst_pad_get_current_caps(IntPtr pad);
        [DllImport(GstLib)] internal static extern IntPtr gst_pad_query_caps(IntPtr pad, IntPtr filter);
        [DllImport(GstLib)] internal static extern ulong gst_pad_add_probe(IntPtr pad, PadProbeType mask, IntPtr callback, IntPtr data, IntPtr destroyData);
        [DllImport(GstLib)] internal static extern IntPtr gst_mini_object_ref(IntPtr obj);
        [DllImport(GstLib)] internal static extern void gst_mini_object_unref(IntPtr obj);
        [DllImport(GstLib)] internal static extern void gst_message_parse_error(IntPtr message, out IntPtr error, out IntPtr debug);
        [DllImport(GstLib)] internal static extern void gst_message_parse_warning(IntPtr message, out IntPtr error, out IntPtr debug);
        [DllImport(GstLib)] internal static extern void gst_message_parse_state_changed(IntPtr message, out State oldState, out State newState, out State pending);
        [DllImport(GstLib)] internal static extern IntPtr gst_message_get_structure(IntPtr message);
        [DllImport(GstLib)] internal static extern IntPtr gst_message_type_get_name(MessageType type);
        [DllImport(GstLib)] internal static extern IntPtr gst_structure_to_string(IntPtr structure);
        [DllImport(GstLib)] internal static extern bool gst_structure_get_int(IntPtr structure, string fieldname, out int value);
        [DllImport(GstLib)] internal static extern IntPtr gst_structure_get_string(IntPtr structure, string fieldname);
        [DllImport(GstLib)] internal static extern IntPtr gst_sample_get_caps(IntPtr sample);
        [DllImport(GstLib)] internal static extern IntPtr gst_sample_get_buffer(IntPtr sample);
        [DllImport(GstLib)] internal static extern IntPtr gst_caps_get_structure(IntPtr caps, uint index);
        [DllImport(GstLib)] internal static extern IntPtr gst_caps_to_string(IntPtr caps);
        [DllImport(GstLib)] internal static extern IntPtr gst_buffer_new_allocate(IntPtr allocator, UIntPtr size, IntPtr parameters);
        [DllImport(GstLib)] internal static extern UIntPtr gst_buffer_fill(IntPtr buffer, UIntPtr offset, byte[] src, UIntPtr size);
        [DllImport(GstLib)] internal static extern bool gst_buffer_map(IntPtr buffer, out MapInfo info, MapFlags flags);
        [DllImport(GstLib)] internal static extern void gst_buffer_unmap(IntPtr buffer, ref MapInfo info);
    }
}

namespace Gst.Base
{
    public class BaseSink : Element
    {
        internal BaseSink(IntPtr raw, bool owned) : base(raw, owned) { }

        public Sample LastSample
        {
            get { return Sample.Wrap(gst_base_sink_get_last_sample(Handle)); }
        }

        public bool Sync
        {
            set { gst_base_sink_set_sync(Handle, value); }
        }

        [DllImport("libgstbase-1.0.so.0")] private static extern IntPtr gst_base_sink_get_last_sample(IntPtr sink);
        [DllImport("libgstbase-1.0.so.0")] private static extern void gst_base_sink_set_sync(IntPtr sink, bool sync);
    }
}
