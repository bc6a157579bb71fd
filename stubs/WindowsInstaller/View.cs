// Stands in for the Windows Installer automation (COM) type library WindowsInstaller: the View
// object, over a libmsi query. Modify is carried out as UPDATE, INSERT or DELETE queries.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WindowsInstaller
{
    public class View
    {
        #region Fields
        private readonly Database m_Database;
        private readonly string m_Sql;
        private readonly GObjectHandle m_Handle;
        #endregion

        internal View(Database database, string sql)
        {
            IntPtr error;
            m_Database = database;
            m_Sql = sql;
            m_Handle = Native.Handle(Native.libmsi_query_new(database.m_Handle, sql, out error), error, "Database.OpenView \"" + sql + "\"");
        }

        /// <summary>
        /// Runs the query; the ? markers take their values from Params, in order.
        /// </summary>
        public void Execute(Record Params)
        {
            IntPtr error;
            Native.libmsi_query_execute(m_Handle, null == Params ? new GObjectHandle(IntPtr.Zero) : Params.m_Handle, out error);
            Native.Check(error, "View.Execute \"" + m_Sql + "\"");
        }

        /// <summary>
        /// The next row, or null after the last one.
        /// </summary>
        public Record Fetch()
        {
            IntPtr error;
            IntPtr record = Native.libmsi_query_fetch(m_Handle, out error);
            Native.Check(error, "View.Fetch");
            return (IntPtr.Zero == record) ? null : new Record(new GObjectHandle(record));
        }

        /// <summary>
        /// One field per column: the column names, or the MSI type strings such as "s72" or "I2".
        /// </summary>
        public Record get_ColumnInfo(MsiColumnInfo Info)
        {
            IntPtr error;
            return new Record(Native.Handle(Native.libmsi_query_get_column_info(m_Handle, (int)Info, out error), error, "View.ColumnInfo"));
        }

        public void Close()
        {
            IntPtr error;
            Native.libmsi_query_close(m_Handle, out error);
            Native.Check(error, "View.Close");
        }

        /// <summary>
        /// Updates, inserts or deletes the row that record holds, in the table the view selects from;
        /// rows are found by the table's primary key. Stream columns are left as they are.
        /// </summary>
        public void Modify(MsiViewModify Mode, Record record)
        {
            string table = Regex.Match(m_Sql, @"\bFROM\s+`?(\w+)`?", RegexOptions.IgnoreCase).Groups[1].Value;
            Record names = get_ColumnInfo(MsiColumnInfo.msiColumnInfoNames);
            Record types = get_ColumnInfo(MsiColumnInfo.msiColumnInfoTypes);
            IntPtr error;
            Record keyRecord = new Record(Native.Handle(Native.libmsi_database_get_primary_keys(m_Database.m_Handle, table, out error), error, "View.Modify"));
            List<string> keys = new List<string>();
            for (int ii = 1; ii <= keyRecord.FieldCount; ++ii)
            {
                keys.Add(keyRecord[ii]);
            }
            List<int> values = new List<int>();
            List<int> where = new List<int>();
            List<string> columns = new List<string>();
            for (int ii = 1; ii <= names.FieldCount; ++ii)
            {
                if (keys.Contains(names[ii]))
                {
                    where.Add(ii);
                }
                if (!types[ii].StartsWith("v", StringComparison.OrdinalIgnoreCase) && (MsiViewModify.msiViewModifyInsert == Mode || !keys.Contains(names[ii])))
                {
                    values.Add(ii);
                    columns.Add("`" + names[ii] + "`");
                }
            }
            string condition = " WHERE " + string.Join(" AND ", where.ConvertAll(ii => "`" + names[ii] + "` = ?"));
            string sql;
            switch (Mode)
            {
                case MsiViewModify.msiViewModifyUpdate:
                    sql = "UPDATE `" + table + "` SET " + string.Join(", ", columns.ConvertAll(c => c + " = ?")) + condition;
                    values.AddRange(where);
                    break;
                case MsiViewModify.msiViewModifyInsert:
                    sql = "INSERT INTO `" + table + "` (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", columns.ConvertAll(c => "?")) + ")";
                    break;
                case MsiViewModify.msiViewModifyDelete:
                    sql = "DELETE FROM `" + table + "`" + condition;
                    values = where;
                    break;
                default:
                    throw new NotSupportedException("View.Modify: this stand-in does not carry out " + Mode + ".");
            }
            Record parameters = new Record(Native.Handle(Native.libmsi_record_new((uint)values.Count), IntPtr.Zero, "View.Modify"));
            for (int ii = 0; ii < values.Count; ++ii)
            {
                int field = values[ii];
                if (Native.libmsi_record_is_null(record.m_Handle, (uint)field))
                {
                    continue;
                }
                if (types[field].StartsWith("i", StringComparison.OrdinalIgnoreCase))
                {
                    Native.libmsi_record_set_int(parameters.m_Handle, (uint)(ii + 1), record.get_IntegerData(field));
                }
                else
                {
                    parameters[ii + 1] = record[field];
                }
            }
            View change = m_Database.OpenView(sql);
            change.Execute(parameters);
            change.Close();
        }
    }
}
