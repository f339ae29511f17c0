// Stand-in for the GStreamer C# binding (its GLib part): each member calls the real GLib and
// GObject libraries by P/Invoke.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace GLib
{
    /// <summary>
    /// A wrapper that owns one native reference. Unref() and Dispose() drop it once; any later use
    /// of Handle throws ObjectDisposedException.
    /// </summary>
    public abstract class Opaque : IDisposable
    {
        private IntPtr handle;

        protected Opaque(IntPtr raw, bool owned)
        {
            handle = raw;
            if (!owned)
            {
                Ref(raw);
            }
        }

        public IntPtr Handle
        {
            get
            {
                if (handle == IntPtr.Zero)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }
                return handle;
            }
        }

        protected abstract void Ref(IntPtr raw);
        protected abstract void Free(IntPtr raw);

        public void Unref()
        {
            Dispose();
        }

        public void Dispose()
        {
            IntPtr raw = System.Threading.Interlocked.Exchange(ref handle, IntPtr.Zero);
            if (raw != IntPtr.Zero)
            {
                Free(raw);
            }
        }
    }

    public class Object : Opaque
    {
        private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
        private readonly Dictionary<string, ulong> handlerIds = new Dictionary<string, ulong>();

        public Object(IntPtr raw, bool owned) : base(raw, owned) { }

        protected override void Ref(IntPtr raw) { Native.g_object_ref(raw); }
        protected override void Free(IntPtr raw) { Native.g_object_unref(raw); }

        /// <summary>
        /// Sets the GObject property, converting the value to the property's declared type.
        /// </summary>
        public void SetProperty(string name, Value value)
        {
            // G_OBJECT_GET_CLASS: the class pointer is the first field of every instance.
            IntPtr pspec = Native.g_object_class_find_property(Marshal.ReadIntPtr(Handle), name);
            if (pspec == IntPtr.Zero)
            {
                throw new Gst.PropertyNotFoundException(name);
            }
            // GParamSpec: g_type_instance, name, flags (padded to a pointer), value_type.
            IntPtr valueType = Marshal.ReadIntPtr(pspec, 3 * IntPtr.Size);
            GValue source = value.ToNative();
            GValue target = new GValue();
            Native.g_value_init(ref target, valueType);
            try
            {
                if (!Native.g_value_transform(ref source, ref target))
                {
                    throw new ArgumentException("Cannot convert the value of property " + name);
                }
                Native.g_object_set_property(Handle, name, ref target);
            }
            finally
            {
                Native.g_value_unset(ref source);
                Native.g_value_unset(ref target);
            }
        }

        /// <summary>
        /// Adds a managed handler; the native signal is connected with the first one.
        /// emit receives the signal's argument (IntPtr.Zero for a signal without one).
        /// </summary>
        protected void AddSignalHandler(string signal, Delegate handler, bool hasArgument, Func<IntPtr, int> emit)
        {
            lock (handlers)
            {
                handlers.TryGetValue(signal, out Delegate current);
                handlers[signal] = Delegate.Combine(current, handler);
                if (current == null)
                {
                    handlerIds[signal] = Native.g_signal_connect_data(Handle, signal,
                        hasArgument ? Callbacks.WithArgument : Callbacks.WithoutArgument,
                        Callbacks.Alloc((instance, argument) => emit(argument)), Callbacks.FreeHandle, 0);
                }
            }
        }

        /// <summary>
        /// Removes a managed handler; the native signal is disconnected with the last one.
        /// </summary>
        protected void RemoveSignalHandler(string signal, Delegate handler)
        {
            lock (handlers)
            {
                if (!handlers.TryGetValue(signal, out Delegate current))
                {
                    return;
                }
                Delegate rest = Delegate.Remove(current, handler);
                if (rest != null)
                {
                    handlers[signal] = rest;
                    return;
                }
                handlers.Remove(signal);
                Native.g_signal_handler_disconnect(Handle, handlerIds[signal]);
                handlerIds.Remove(signal);
            }
        }

        protected T GetSignalHandler<T>(string signal) where T : class
        {
            lock (handlers)
            {
                handlers.TryGetValue(signal, out Delegate current);
                return current as T;
            }
        }
    }

    /// <summary>
    /// A value for SetProperty; it is converted to the property's type when set.
    /// </summary>
    public struct Value
    {
        private readonly object val;

        public Value(bool val) { this.val = val; }
        public Value(string val) { this.val = val; }
        internal Value(object val) { this.val = val; }

        internal GValue ToNative()
        {
            GValue native = new GValue();
            if (val is bool b)
            {
                Native.g_value_init(ref native, (IntPtr)Native.G_TYPE_BOOLEAN);
                Native.g_value_set_boolean(ref native, b);
            }
            else if (val is int i)
            {
                Native.g_value_init(ref native, (IntPtr)Native.G_TYPE_INT);
                Native.g_value_set_int(ref native, i);
            }
            else if (val is string s)
            {
                Native.g_value_init(ref native, (IntPtr)Native.G_TYPE_STRING);
                Native.g_value_set_string(ref native, s);
            }
            else
            {
                throw new ArgumentException("Unsupported value type: " + (val == null ? "null" : val.GetType().Name));
            }
            return native;
        }
    }

    /// <summary>
    /// A GError turned into an exception; the GError is freed.
    /// </summary>
    public class GException : Exception
    {
        public GException(IntPtr error) : base(TakeMessage(error)) { }

        private static string TakeMessage(IntPtr error)
        {
            // GError: GQuark domain, gint code, gchar *message.
            string message = Native.Utf8(Marshal.ReadIntPtr(error, 8), false);
            Native.g_error_free(error);
            return message;
        }
    }

    /// <summary>
    /// The native GValue: its type and two 64-bit data words.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct GValue
    {
        internal IntPtr Type;
        private long data0;
        private long data1;
    }

    /// <summary>
    /// The trampolines that native code calls back into. They are static, so the delegates stay
    /// alive; each connection carries its managed handler as a GCHandle, freed by FreeHandle.
    /// </summary>
    internal static class Callbacks
    {
        private delegate int WithArgumentCallback(IntPtr instance, IntPtr argument, IntPtr data);
        private delegate int WithoutArgumentCallback(IntPtr instance, IntPtr data);
        // Serves both GClosureNotify (data, closure) and GDestroyNotify (data).
        private delegate void FreeHandleCallback(IntPtr data, IntPtr closure);

        private static readonly WithArgumentCallback withArgument =
            (instance, argument, data) => ((Func<IntPtr, IntPtr, int>)GCHandle.FromIntPtr(data).Target)(instance, argument);
        private static readonly WithoutArgumentCallback withoutArgument =
            (instance, data) => ((Func<IntPtr, IntPtr, int>)GCHandle.FromIntPtr(data).Target)(instance, IntPtr.Zero);
        private static readonly FreeHandleCallback freeHandle = (data, closure) => GCHandle.FromIntPtr(data).Free();

        internal static readonly IntPtr WithArgument = Marshal.GetFunctionPointerForDelegate(withArgument);
        internal static readonly IntPtr WithoutArgument = Marshal.GetFunctionPointerForDelegate(withoutArgument);
        internal static readonly IntPtr FreeHandle = Marshal.GetFunctionPointerForDelegate(freeHandle);

        internal static IntPtr Alloc(Func<IntPtr, IntPtr, int> handler)
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(handler));
        }
    }

    internal static class Native
    {
        private const string GObjectLib = "libgobject-2.0.so.0";
        private const string GLibLib = "libglib-2.0.so.0";

        internal const int G_TYPE_BOOLEAN = 5 << 2;
        internal const int G_TYPE_INT = 6 << 2;
        internal const int G_TYPE_STRING = 16 << 2;

        /// <summary>
        /// Reads a NUL-terminated UTF-8 string, freeing it with g_free when it was handed over.
        /// </summary>
        internal static string Utf8(IntPtr raw, bool free)
        {
            if (raw == IntPtr.Zero)
            {
                return null;
            }
            int length = 0;
            while (Marshal.ReadByte(raw, length) != 0)
            {
                length++;
            }
            byte[] bytes = new byte[length];
            Marshal.Copy(raw, bytes, 0, length);
            if (free)
            {
                g_free(raw);
            }
            return Encoding.UTF8.GetString(bytes);
        }

        [DllImport(GLibLib)] internal static extern void g_free(IntPtr mem);
        [DllImport(GLibLib)] internal static extern void g_error_free(IntPtr error);
        [DllImport(GLibLib)] internal static extern bool g_main_context_iteration(IntPtr context, bool mayBlock);
        [DllImport(GLibLib)] internal static extern void g_thread_pool_set_max_idle_time(uint interval);
        [DllImport(GObjectLib)] internal static extern IntPtr g_object_ref(IntPtr obj);
        [DllImport(GObjectLib)] internal static extern IntPtr g_object_ref_sink(IntPtr obj);
        [DllImport(GObjectLib)] internal static extern void g_object_unref(IntPtr obj);
        [DllImport(GObjectLib)] internal static extern IntPtr g_object_class_find_property(IntPtr klass, string name);
        [DllImport(GObjectLib)] internal static extern void g_object_set_property(IntPtr obj, string name, ref GValue value);
        [DllImport(GObjectLib)] internal static extern bool g_type_check_instance_is_a(IntPtr instance, IntPtr type);
        [DllImport(GObjectLib)] internal static extern IntPtr g_value_init(ref GValue value, IntPtr type);
        [DllImport(GObjectLib)] internal static extern void g_value_unset(ref GValue value);
        [DllImport(GObjectLib)] internal static extern IntPtr g_value_reset(ref GValue value);
        [DllImport(GObjectLib)] internal static extern bool g_value_transform(ref GValue source, ref GValue target);
        [DllImport(GObjectLib)] internal static extern void g_value_set_boolean(ref GValue value, bool b);
        [DllImport(GObjectLib)] internal static extern void g_value_set_int(ref GValue value, int i);
        [DllImport(GObjectLib)] internal static extern void g_value_set_string(ref GValue value, string s);
        [DllImport(GObjectLib)] internal static extern IntPtr g_value_get_object(ref GValue value);
        [DllImport(GObjectLib)] internal static extern ulong g_signal_connect_data(IntPtr instance, string signal, IntPtr handler, IntPtr data, IntPtr destroyData, int flags);
        [DllImport(GObjectLib)] internal static extern void g_signal_handler_disconnect(IntPtr instance, ulong handlerId);
    }
}
