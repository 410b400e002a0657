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

        const byte DTimeCode = 100;
        const byte BytesCode = 101;

        /// <summary>
        /// Packs the named fields (split on ',', ';' or space; null for all) as name, type and value.
        /// </summary>
        public static byte[] PackRecord(Dictionary<string, object> values, string fields)
        {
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
                    w.Write(((DTime)v).Value.ToBinary());
                    continue;
                }
                if (v is byte[])
                {
                    w.Write(BytesCode);
                    w.Write(((byte[])v).Length);
                    w.Write((byte[])v);
                    continue;
                }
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
        /// Reads back what PackRecord wrote into values; false when the data is not such a record.
        /// </summary>
        public static bool UnpackRecord(Dictionary<string, object> values, byte[] data)
        {
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(data));
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string name = r.ReadString();
                    byte t = r.ReadByte();
                    if (t == DTimeCode)
                        values[name] = new DTime(DateTime.FromBinary(r.ReadInt64()));
                    else if (t == BytesCode)
                        values[name] = r.ReadBytes(r.ReadInt32());
                    else if (t == (byte)TypeCode.Empty || t == (byte)TypeCode.DBNull)
                        values[name] = null;
                    else if (t == (byte)TypeCode.DateTime)
                        values[name] = DateTime.FromBinary(r.ReadInt64());
                    else if (t == (byte)TypeCode.Double || t == (byte)TypeCode.Single)
                        values[name] = Convert.ChangeType(r.ReadDouble(), (TypeCode)t);
                    else
                        values[name] = Convert.ChangeType(r.ReadString(), (TypeCode)t, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
