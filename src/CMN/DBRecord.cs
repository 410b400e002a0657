/*
 * Fills a Record from one data reader row. Database nulls become null and DateTime values are
 * wrapped in DTime before being stored under the column name. ReadFields walks either every reader
 * column or a given name list through ReadField, stopping at the first field that fails.
 */
using System;
using System.Data;

namespace CMN
{
    public class DBRecord : Record
    {
        /// <summary>
        /// Applies the same conversion as ReadField but returns the value without storing it.
        /// </summary>
        public static object get(System.Data.IDataReader r, string field)
        {
            object o = r[field] == DBNull.Value ? null : r[field];
            if (o != null && o.GetType() == typeof(DateTime))
                o = new DTime((DateTime)o);
            return o;
        }

        /// <summary>
        /// Any exception from the reader lookup, such as a name the reader lacks, or from set is
        /// swallowed and reported as false; the method is virtual, so subclasses can intercept
        /// single fields.
        /// </summary>
        public virtual bool ReadField(System.Data.IDataReader r, string field)
        {
            try
            {
                object o = r[field] == DBNull.Value ? null : r[field];
                if (o != null && o.GetType() == typeof(DateTime))
                    o = new DTime((DateTime)o);
                set(field, o);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Returns false as soon as one field fails; fields read before it stay in the record.
        /// </summary>
        public bool ReadFields(System.Data.IDataReader r)
        {
            bool flg = true;
            int n = r.FieldCount;
            for (int i = 0; i < n; i++)
            {
                string field = r.GetName(i);
                flg = ReadField(r, field);
                if (!flg)
                    break;
            }
            return flg;
        }

        public bool ReadFields(System.Data.IDataReader r, string[] fields)
        {
            // A null list means all reader columns.
            if (fields == null)
                return ReadFields(r);
            bool flg = true;
            foreach (string field in fields)
            {
                flg = ReadField(r, field);
                if (!flg)
                    break;
            }
            return flg;
        }

        public class Item : DBItem<Item>
        {
        }
    }
}
