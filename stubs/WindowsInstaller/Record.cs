// Stands in for the Windows Installer automation (COM) type library WindowsInstaller: the Record
// object, over a libmsi record.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WindowsInstaller
{
    public class Record
    {
        #region Fields
        internal readonly GObjectHandle m_Handle;
        private readonly Dictionary<int, GObjectHandle> m_Streams = new Dictionary<int, GObjectHandle>();
        #endregion

        internal Record(GObjectHandle handle)
        {
            m_Handle = handle;
        }

        /// <summary>
        /// The default member StringData: a field's text, "" for a null field.
        /// </summary>
        public string this[int field]
        {
            get { return get_StringData(field); }
            set
            {
                if (!Native.libmsi_record_set_string(m_Handle, (uint)field, value))
                {
                    throw new System.Runtime.InteropServices.COMException("Record.StringData: can't set field " + field + ".");
                }
            }
        }

        public string get_StringData(int field)
        {
            return Native.TakeString(Native.libmsi_record_get_string(m_Handle, (uint)field));
        }

        /// <summary>
        /// IntegerData[i]; a null field gives 0x80000000, as MSI_NULL_INTEGER.
        /// </summary>
        public IntegerFields IntegerData
        {
            get { return new IntegerFields(this); }
        }

        public int get_IntegerData(int field)
        {
            return Native.libmsi_record_get_int(m_Handle, (uint)field);
        }

        public int FieldCount
        {
            get { return (int)Native.libmsi_record_get_field_count(m_Handle); }
        }

        /// <summary>
        /// The whole size of a stream field in bytes (the length of the text for other fields, 0 for null).
        /// </summary>
        public int get_DataSize(int field)
        {
            if (Native.libmsi_record_is_null(m_Handle, (uint)field))
            {
                return 0;
            }
            IntPtr stream = Native.libmsi_record_get_stream(m_Handle, (uint)field);
            if (IntPtr.Zero == stream)
            {
                return get_StringData(field).Length;
            }
            using (GObjectHandle handle = new GObjectHandle(stream))
            {
                return (int)Read(handle, int.MaxValue, null);
            }
        }

        /// <summary>
        /// Reads up to length bytes of a stream field on from where the last call stopped; the
        /// bytes come back as text, one char per byte.
        /// </summary>
        public string ReadStream(int field, int length, MsiReadStream format)
        {
            GObjectHandle stream;
            if (!m_Streams.TryGetValue(field, out stream))
            {
                stream = Native.Handle(Native.libmsi_record_get_stream(m_Handle, (uint)field), IntPtr.Zero, "Record.ReadStream");
                m_Streams.Add(field, stream);
            }
            MemoryStream data = new MemoryStream();
            Read(stream, length, data);
            StringBuilder text = new StringBuilder((int)data.Length);
            foreach (byte b in data.ToArray())
            {
                text.Append((char)b);
            }
            return text.ToString();
        }

        /// <summary>
        /// Reads up to length bytes from a stream into data (or only counts them); returns the count.
        /// </summary>
        private static long Read(GObjectHandle stream, int length, Stream data)
        {
            byte[] buffer = new byte[4096];
            long total = 0;
            while (total < length)
            {
                IntPtr error;
                long read = (long)Native.g_input_stream_read(stream, buffer, (UIntPtr)Math.Min(buffer.Length, length - total), IntPtr.Zero, out error);
                Native.Check(error, "Record.ReadStream");
                if (read <= 0)
                {
                    break;
                }
                if (null != data)
                {
                    data.Write(buffer, 0, (int)read);
                }
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Gives IntegerData its indexed form, IntegerData[i].
        /// </summary>
        public struct IntegerFields
        {
            private readonly Record m_Record;

            internal IntegerFields(Record record)
            {
                m_Record = record;
            }

            public int this[int field]
            {
                get { return m_Record.get_IntegerData(field); }
            }
        }
    }
}
