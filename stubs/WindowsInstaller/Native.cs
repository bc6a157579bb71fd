// Stands in for the Windows Installer automation (COM) type library WindowsInstaller: the calls into
// Debian's libmsi (GObject based) and GLib/GIO that its objects make, and the handle they keep.
using System;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
    /// <summary>
    /// One reference to a libmsi object (database, query or record), dropped with g_object_unref.
    /// </summary>
    internal sealed class GObjectHandle : SafeHandle
    {
        public GObjectHandle(IntPtr handle) : base(IntPtr.Zero, true)
        {
            SetHandle(handle);
        }

        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected override bool ReleaseHandle()
        {
            Native.g_object_unref(handle);
            return true;
        }
    }

    internal static class Native
    {
        private const string Msi = "libmsi.so.0";
        private const string GObject = "libgobject-2.0.so.0";
        private const string GLib = "libglib-2.0.so.0";
        private const string Gio = "libgio-2.0.so.0";

        public const uint LIBMSI_DB_FLAGS_READONLY = 1;
        public const uint LIBMSI_DB_FLAGS_TRANSACT = 4;

        [DllImport(Msi)] public static extern IntPtr libmsi_database_new(string path, uint flags, string persist, out IntPtr error);
        [DllImport(Msi)] public static extern bool libmsi_database_commit(GObjectHandle db, out IntPtr error);
        [DllImport(Msi)] public static extern IntPtr libmsi_database_get_primary_keys(GObjectHandle db, string table, out IntPtr error);
        [DllImport(Msi)] public static extern IntPtr libmsi_query_new(GObjectHandle db, string query, out IntPtr error);
        [DllImport(Msi)] public static extern bool libmsi_query_execute(GObjectHandle query, GObjectHandle record, out IntPtr error);
        [DllImport(Msi)] public static extern IntPtr libmsi_query_fetch(GObjectHandle query, out IntPtr error);
        [DllImport(Msi)] public static extern bool libmsi_query_close(GObjectHandle query, out IntPtr error);
        [DllImport(Msi)] public static extern IntPtr libmsi_query_get_column_info(GObjectHandle query, int info, out IntPtr error);
        [DllImport(Msi)] public static extern IntPtr libmsi_record_new(uint count);
        [DllImport(Msi)] public static extern uint libmsi_record_get_field_count(GObjectHandle record);
        [DllImport(Msi)] public static extern bool libmsi_record_is_null(GObjectHandle record, uint field);
        [DllImport(Msi)] public static extern int libmsi_record_get_int(GObjectHandle record, uint field);
        [DllImport(Msi)] public static extern bool libmsi_record_set_int(GObjectHandle record, uint field, int value);
        [DllImport(Msi)] public static extern IntPtr libmsi_record_get_string(GObjectHandle record, uint field);
        [DllImport(Msi)] public static extern bool libmsi_record_set_string(GObjectHandle record, uint field, string value);
        [DllImport(Msi)] public static extern IntPtr libmsi_record_get_stream(GObjectHandle record, uint field);
        [DllImport(GObject)] public static extern void g_object_unref(IntPtr obj);
        [DllImport(GLib)] public static extern void g_free(IntPtr mem);
        [DllImport(GLib)] public static extern void g_error_free(IntPtr error);
        [DllImport(Gio)] public static extern IntPtr g_input_stream_read(GObjectHandle stream, byte[] buffer, UIntPtr count, IntPtr cancellable, out IntPtr error);

        /// <summary>
        /// Throws the GError that a libmsi call left, as the COM error the automation layer raises.
        /// </summary>
        public static void Check(IntPtr error, string what)
        {
            if (IntPtr.Zero != error)
            {
                // GError: guint32 domain, gint code, gchar *message.
                string message = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(error, 8));
                int code = Marshal.ReadInt32(error, 4);
                g_error_free(error);
                throw new COMException(what + ": " + message, code);
            }
        }

        /// <summary>
        /// Wraps a new object reference, throwing the GError (or a general failure) when there is none.
        /// </summary>
        public static GObjectHandle Handle(IntPtr obj, IntPtr error, string what)
        {
            Check(error, what);
            if (IntPtr.Zero == obj)
            {
                throw new COMException(what + " failed.");
            }
            return new GObjectHandle(obj);
        }

        /// <summary>
        /// Takes a gchar* that the caller owns: returns its text ("" for none) and frees it.
        /// </summary>
        public static string TakeString(IntPtr text)
        {
            string result = (IntPtr.Zero == text) ? string.Empty : Marshal.PtrToStringAnsi(text);
            g_free(text);
            return result;
        }
    }
}
