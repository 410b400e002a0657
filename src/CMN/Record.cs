/*
 * A string-keyed dictionary of loosely typed values, with typed accessors that convert on read.
 * Every getter goes through get, which resolves a dotted member name by handing the part after the
 * first dot to the nested record from getIRecord. The base class returns no nested records, so
 * only plain keys resolve here. Missing keys and null values read as null, which the numeric
 * getters turn into their default. Check-list members are strings of '0' and '1' characters
 * indexed by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CMN
{
    public class Record : Dictionary<string, object>, Utils.IRecord
    {
        /// <summary>
        /// Arguments alternate key and value: Create("id", 5, "name", "x") gives two entries. An
        /// odd count makes values[i + 1] run past the end and throw, and a non-string key becomes
        /// null, which the dictionary indexer rejects.
        /// </summary>
        public static Record Create(params object[] values)
        {
            Record r = new Record();
            for (int i = 0; i < values.Length; i += 2)
                r[values[i] as string] = values[i + 1];
            return r;
        }
        public string[] keys()
        {
            return this.Keys.ToArray<string>();
        }
        /// <summary>
        /// Clears to, then copies entries of from filtered by the comma- or space-separated list.
        /// With skip true the listed fields are excluded; with skip false only they are copied.
        /// Example: fields "a,b" with skip false copies just a and b, and fields null copies
        /// everything.
        /// </summary>
        public static void copy(Record from, Record to, string fields = null, bool skip = true)
        {
            to.Clear();
            string[] ff = fields == null ? null : fields.Split(new char[] { ',', ' ' });
            foreach (var f in from.Keys)
                if (ff == null || skip != ff.Contains(f))
                    to[f] = from[f];
        }
        public virtual Utils.IRecord getIRecord(string member)
        {
            return null;
        }
        /// <summary>
        /// Splits at the first dot only: "a.b.c" gives { "a", "b.c" }, and a name without a dot
        /// gives a single-element array.
        /// </summary>
        public static string[] SplitMemberNames(string member)
        {
            string[] m = member.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            return m == null || m.Length <= 1 ? m : new string[] { m[0], member.Substring(m[0].Length + 1) };
        }
        public object get(string member)
        {
            string[] m = SplitMemberNames(member);
            // Plain names are looked up directly, and a missing key returns null rather than
            // throwing.
            if (m == null || m.Length == 1)
                return ContainsKey(member) ? this[member] : null;
            // Dotted names are delegated; a null from getIRecord, which this base class always
            // returns, makes the result null.
            Utils.IRecord record = getIRecord(m[0]);
            return record == null ? null : record.get(m[1]);
        }
        public void set(string member, object value)
        {
            this[member] = value;
        }
        public uint getUInt(string member, uint def)
        {
            object o = get(member);
            // Convert.ToUInt32 throws on negative or out-of-range values and on strings that do
            // not parse.
            return o == null ? def : Convert.ToUInt32(o);
        }
        public uint getUInt(string member)
        {
            return getUInt(member, 0);
        }
        public ulong getULong(string member, ulong def)
        {
            object o = get(member);
            return o == null ? def : Convert.ToUInt64(o);
        }
        public ulong getULong(string member)
        {
            return getULong(member, 0);
        }
        public int? getNullInt(string member)
        {
            object o = get(member);
            return o == null ? null : (int?)Convert.ToInt32(o);
        }
        public int getInt(string member, int def)
        {
            object o = get(member);
            return o == null ? def : Convert.ToInt32(o);
        }
        public int getInt(string member)
        {
            return getInt(member, 0);
        }
        public byte[] getBlob(string member)
        {
            return (byte[])get(member);
        }
        /// <summary>
        /// Reads position index of the 0/1 string; an index that is negative or past the end reads
        /// as unset.
        /// </summary>
        public bool getCheckListValue(string member, int index)
        {
            string str = getString(member);
            return str.Length > index && index >= 0 && str[index] == '1';
        }
        public void setCheckListValue(string member, int index, bool val)
        {
            string str = getString(member);
            set(member, addCheckListValue(str, index, val));
        }
        /// <summary>
        /// Returns a copy with position index set to '1' or '0', first padding with '0' up to
        /// index. Example: "10" with index 4 and true pads to "10000", then yields "1000" + "1" =
        /// "10001". A negative index returns null.
        /// </summary>
        public static string addCheckListValue(string value, int index, bool val)
        {
            if (index >= 0)
            {
                if(index >= value.Length)value += new string('0',index-value.Length+1);
                string ret = "";
                if (index > 0)
                    ret += value.Substring(0, index);
                ret += ((val) ? '1' : '0');
                if (index < value.Length - 1)
                    ret += value.Substring(index + 1);
                return ret;
            }
            return null;
        }
        public static bool asCheckListValue(object o, int index)
        {
            string str = asString(o);
            return str.Length > index && index >= 0 && str[index] == '1';
        }
        public string getString(string member)
        {
            return asString(get(member));
        }
        /// <summary>
        /// Null becomes the empty string; a non-string value yields null, since as does no
        /// conversion.
        /// </summary>
        public static string asString(object o)
        {
            return o == null ? "" : o as string;
        }
        public static DTime asDate(object val)
        {
            return val as DTime;
        }
        public DTime getDate(string member)
        {
            return asDate(get(member));
        }
        public DateTime? getDateTime(string member)
        {
            return (DateTime?)get(member);
        }
        /// <summary>
        /// True only when the value converts to exactly 1, so 2 or "2" read as false.
        /// </summary>
        public static bool asBool(object o)
        {
            return o != null && Convert.ToUInt32(o) == 1;
        }
        public bool getBool(string member)
        {
            return asBool(get(member));
        }
        public float getFloat(string member, float def)
        {
            object o = get(member);
            // Converted through double, then narrowed to float.
            return o == null ? def : (float)Convert.ToDouble(o);
        }
        public float getFloat(string member)
        {
            return getFloat(member, 0);
        }
        public double getDouble(string member, double def)
        {
            object o = get(member);
            return o == null ? def : Convert.ToDouble(o);
        }
        public double getDouble(string member)
        {
            return getDouble(member, 0);
        }
        /// <summary>
        /// Null equals null, and a null stored value never equals a non-null argument; otherwise
        /// the stored object's Equals decides, so a boxed int 1 and a boxed long 1 compare unequal.
        /// </summary>
        public bool equals(string member, object value)
        {
            if (get(member) == null && value == null)
                return true;
            return get(member) == null ? false : get(member).Equals(value);
        }
    }
}
