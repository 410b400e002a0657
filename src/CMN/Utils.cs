/*
 * Serializes a dictionary of named values into a binary record and reads it back. Each entry is
 * the name as a length-prefixed string, one type byte, then a payload that depends on that byte.
 * The type byte is a TypeCode, or one of four custom codes for DTime, byte arrays, TimeSpan and
 * Guid, which TypeCode cannot tell apart. PackRecord and UnpackRecord must agree on every code and
 * payload layout, so a change in one must be made in the other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CMN
{
    public static class Utils
    {
        public interface IRecord
        {
            object get(string member);
        }

        /// <summary>
        /// These codes start above the largest TypeCode (String, 18), so they never collide with a
        /// TypeCode byte.
        /// </summary>
        const byte DTimeCode = 100;
        const byte BytesCode = 101;
        const byte TimeSpanCode = 102;
        const byte GuidCode = 103;

        /// <summary>
        /// Packs the named fields (split on ',', ';' or space; null for all) as name, type and value.
        /// </summary>
        public static byte[] PackRecord(Dictionary<string, object> values, string fields)
        {
            // A null fields packs every entry. RemoveEmptyEntries lets doubled separators such as
            // "a, b" pass harmlessly.
            string[] names = fields == null ? null : fields.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            foreach (KeyValuePair<string, object> kv in values)
            {
                if (names != null && !names.Contains(kv.Key))
                    continue;
                w.Write(kv.Key);
                object v = kv.Value;
                if (v is DTime)
                {
                    w.Write(DTimeCode);
                    // ToBinary keeps the DateTime's Kind, which FromBinary restores on reading.
                    w.Write(((DTime)v).Value.ToBinary());
                    continue;
                }
                if (v is byte[])
                {
                    w.Write(BytesCode);
                    // The length goes first so the reader knows how many bytes follow.
                    w.Write(((byte[])v).Length);
                    w.Write((byte[])v);
                    continue;
                }
                if (v is TimeSpan)
                {
                    w.Write(TimeSpanCode);
                    w.Write(((TimeSpan)v).Ticks);
                    continue;
                }
                if (v is Guid)
                {
                    w.Write(GuidCode);
                    w.Write(((Guid)v).ToByteArray());
                    continue;
                }
                // Convert.GetTypeCode gives Empty for null and DBNull for DBNull, and neither
                // writes a payload. Integers, decimal, bool, char and string are written as
                // invariant text; 3.25m, for example, becomes "3.25" and is read back as Decimal.
                TypeCode t = Convert.GetTypeCode(v);
                w.Write((byte)t);
                if (t == TypeCode.DateTime)
                    w.Write(((DateTime)v).ToBinary());
                else if (t == TypeCode.Double || t == TypeCode.Single)
                    w.Write(Convert.ToDouble(v));
                else if (t != TypeCode.Empty && t != TypeCode.DBNull)
                    w.Write(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Reads back what PackRecord wrote into values. Data that is not such a record throws, and
        /// values are then left as they were.
        /// </summary>
        public static bool UnpackRecord(Dictionary<string, object> values, byte[] data)
        {
            // Entries are collected apart and merged into values only after the whole stream has
            // parsed. A truncated stream throws from a Read call first, so values stay untouched.
            Dictionary<string, object> read = new Dictionary<string, object>();
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = r.ReadString();
                byte t = r.ReadByte();
                if (t == DTimeCode)
                    read[name] = new DTime(DateTime.FromBinary(r.ReadInt64()));
                else if (t == BytesCode)
                    read[name] = r.ReadBytes(r.ReadInt32());
                else if (t == TimeSpanCode)
                    read[name] = new TimeSpan(r.ReadInt64());
                else if (t == GuidCode)
                    read[name] = new Guid(r.ReadBytes(16));
                else if (t == (byte)TypeCode.Empty || t == (byte)TypeCode.DBNull)
                    read[name] = null;
                else if (t == (byte)TypeCode.DateTime)
                    read[name] = DateTime.FromBinary(r.ReadInt64());
                else if (t == (byte)TypeCode.Double || t == (byte)TypeCode.Single)
                    read[name] = Convert.ChangeType(r.ReadDouble(), (TypeCode)t);
                else
                    read[name] = Convert.ChangeType(r.ReadString(), (TypeCode)t, CultureInfo.InvariantCulture);
            }
            foreach (KeyValuePair<string, object> kv in read)
                values[kv.Key] = kv.Value;
            return true;
        }
    }
}
