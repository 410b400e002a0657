/*
 * Builds SQL text by turning .NET values into literals and assembling UPDATE and INSERT statements
 * from Record key/value collections. It also has a generic factory whose Create returns a new T
 * for a data reader row. Value is the core: it quotes and backslash-escapes strings, renders byte
 * arrays as quoted base64, writes dates through DTime without fractional seconds, and formats
 * other values with invariant culture. Each query builder calls Value, directly or through
 * DB.Format, for every field that passes a separator-split include or exclude list. The bulk
 * builders take their column list from the first record only, so every record in a batch should
 * carry the same keys in the same order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace CMN
{ 
	public class DBItemFactory<T> where T : new()
    {
		/// <summary>
		/// Returns a new T built by its parameterless constructor without reading the reader;
		/// because it is virtual, derived factories can override it to fill fields from the row.
		/// </summary>
		public virtual T Create(IDataReader reader)
        {
			T t = new T();

			return t;
        }
    }

    public class SqlFormat
    {
        /// <summary>
        /// Renders a value as unquoted text. Null gives an empty string, DTime and DateTime go
        /// through DTime.Toyyyy_MM_ddHHmmSS with "-" as separator, and everything else uses
        /// current-culture formatting.
        /// </summary>
        public string AsString(object value)
        {
            string o = "";
            if (value != null)
            {
                System.Type vt = value.GetType();
                if (vt == typeof(string))
                {
                    o = string.Format("{0}", value);
                }
                else if (vt == typeof(DTime))
                {
                    o = string.Format("{0}", DTime.Toyyyy_MM_ddHHmmSS(value as DTime, "-"));     // avoid SSS format
                }
                else if (vt == typeof(DateTime))
                {
                    o = string.Format("{0}", DTime.Toyyyy_MM_ddHHmmSS(new DTime((DateTime)value), "-"));     // avoid SSS format
                }
                else
                {
                    o = string.Format("{0}", value);
                }
            }

            return o;
        }

        public string Value(object value)
        {
            return Value(value, null);
        }

        /// <summary>
        /// Produces a SQL literal. For strings, backslashes are doubled before quotes are escaped,
        /// so it's becomes 'it\'s'; the reverse order would double the escaping backslash. The
        /// changes map is then applied as plain substring replacements on the already escaped text,
        /// in dictionary order, so a key containing a quote must match its escaped form.
        /// </summary>
        public string Value(object value, Dictionary<string, string> changes)
        {
            string o = "";
            if (value == null)
            {           
                o = "null";
            }
            else if (value.GetType() == typeof(byte[]))
            {
                // Byte arrays become quoted base64 text, e.g. bytes 1,2,3 give 'AQID'.
                string bs = Convert.ToBase64String((byte[])value);  // blob
                o = "'" + bs + "'";
            }
            else if (value.GetType() == typeof(string))
            {
                string sub = string.Format("{0}", value);
                sub = sub.Replace("\\", "\\\\");
                sub = sub.Replace("'", "\\'");     // avoid ' insert sub\\'script works ad 'sub\'script' fails!!

                // apply any wanted changes
                if (changes != null)
                {
                    foreach (string key in changes.Keys)
                    {
                        sub = sub.Replace(key, changes[key]);
                    }
                }

                o = "'" + sub + "'";
            }
            else if (value.GetType() == typeof(DTime))
            {
                o = string.Format("'{0}'", DTime.Toyyyy_MM_ddHHmmSS(value as DTime, "-"));     // avoid SSS format
            }
            else if (value.GetType() == typeof(DateTime))
            {
                o = string.Format("'{0}'", DTime.Toyyyy_MM_ddHHmmSS(new DTime((DateTime)value), "-"));     // avoid SSS format
            }
            else
            {
                // Invariant culture keeps 1.5 as 1.5 rather than 1,5 under comma-decimal cultures;
                // booleans come out as True or False.
                o = string.Format(CultureInfo.InvariantCulture, "{0}", value);
            }

            return o;
        }

        /// <summary>
        /// Same backslash-then-quote escaping as Value, without the changes map.
        /// </summary>
        private static string EscapeText(object value)
        {
            return string.Format("{0}", value).Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// When name is listed in format.FieldTypes, the declared type decides: Double and Integer
        /// are unquoted with invariant culture, String and Text are quoted and escaped even for
        /// non-string values, and other types fall back to Value. Unlisted names are quoted only
        /// when the runtime value is a string, and DTime or DateTime values then get no special
        /// date formatting.
        /// </summary>
        public string Value(object value, string name, TableFormat format)
        {
            string o = "";

            if (value == null)
            {               
                o = "null";
            }
            else
            {
                if (format.FieldTypes.ContainsKey(name))
                {
                    switch (format.FieldTypes[name])
                    {
                        case TableFormat.Type.Double:
                        case TableFormat.Type.Integer:
                            o = string.Format(CultureInfo.InvariantCulture, "{0}", value);
                            break;

                        case TableFormat.Type.String:
                        case TableFormat.Type.Text:
                            o = string.Format("'{0}'", EscapeText(value));
                            break;

                        default:
                            o = Value(value);
                            break;
                    }
                }
                else
                {
                    if (value.GetType() == typeof(string))
                    {
                        o = string.Format("'{0}'", EscapeText(value));
                    }
                    else
                    {
                        o = string.Format(CultureInfo.InvariantCulture, "{0}", value);
                    }
                }
            }

            return o;
        }

        public string UpdateFieldsQuery(string table, Record values, uint id, string include)
        {
            string o = "";

            // Splitting on semicolons, commas or spaces turns "name, age" into name, an empty
            // entry and age; the empty entry matches no key because keys are compared exactly.
            List<string> linclude = new List<string>(include.Split(new char[] { ';', ',', ' ' }));

            List<string> l = new List<string>();
            foreach (string key in values.Keys)
            {
                if (linclude.Contains(key))
                {
                    l.Add(key + "=" + Value(values[key]));
                }
            }

            // When no key passes the filter the result is an empty string rather than a partial
            // UPDATE, so callers need to check it before executing.
            if (l.Count > 0)
            {
                o += "update " + table + " set ";
                o += string.Join(",", l.ToArray());
                // The row is targeted by the id column; column names here are written without
                // backticks, unlike the insert builders.
                o += " where id = " + id;
            }

            return o;
        } 

        /// <summary>
        /// Mirror of UpdateFieldsQuery: every key is written except those listed in exclude.
        /// </summary>
        public string UpdateQuery(string table, Record values, uint id, string exclude)
        {
            string o = "";

            List<string> lexclude = new List<string>(exclude.Split(new char[] { ';', ',', ' ' }));

            List<string> l = new List<string>();
            foreach (string key in values.Keys)
            {
                if (!lexclude.Contains(key))
                {                  
                    l.Add(key + "=" + Value(values[key]));
                }
            }

            if (l.Count > 0)
            {
                o += "update " + table + " set ";
                o += string.Join(",", l.ToArray());
                o += " where id = " + id;
            }

            return o;
        }

        public static string InsertBulkQuery(string table, List<Record> list, string exclude)
        {
            List<string> fields = new List<string>();
            List<string> lexclude = new List<string>(exclude.Split(new char[] { ';', ',', ' ' }));

            List<string> vs = new List<string>();
            foreach (Record values in list)
            {
                List<string> fvs = new List<string>();
                foreach (string key in values.Keys)
                {
                    if (!lexclude.Contains(key))
                    {
                        // Column names are collected only while vs is still empty, that is from
                        // the first record; later records add values in their own key order with
                        // no check against that list.
                        if (vs.Any() == false)
                        {   // first time
                            fields.Add("`" + key + "`");   // need escape on field names
                        }
                        fvs.Add(DB.Format.Value(values[key]));
                    }                                      
                }

                vs.Add("(" + string.Join(",", fvs.ToArray()) + ")");
            }

            // For two records with keys a and b the result is INSERT INTO t (`a`,`b`)
            // VALUES(1,2),(3,4); an empty list yields an empty column list and no value tuples.
            return string.Format("INSERT INTO {0} ({1}) VALUES", table, string.Join(",", fields.ToArray())) + string.Join(",", vs);
        }

        public static string InsertUpdateBulkQuery(string table, List<Record> list, string inserted, string updated, string exclude)
        {
            string query = InsertBulkQuery(table, list, exclude);

            // more
            query += " ON DUPLICATE KEY UPDATE ";            
            // Unlike the other splits, empty entries are dropped here, so updated "x, y" gives
            // `x`=VALUES(`x`),`y`=VALUES(`y`), setting each column from the incoming row on a key
            // collision.
            List<string> q = updated.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => string.Format("`{0}`=VALUES(`{0}`)", s)).ToList();
            query += string.Join(",", q);
            return query;
        }

        // fix max 100 inserts
        public static string[] InsertBulkQueries<T>(string table, List<T> list, string exclude, int step = 100) where T: Record
        {
            List<string> q = new List<string>();
            // Works on a copy so removing processed records leaves the caller's list unchanged.
            List<T> rest = list.ToList();
            while (rest.Any())
            {
                List<Record> part = rest.Take(step).ToList<Record>();
                q.Add(InsertBulkQuery(table, part, exclude));
                // RemoveAll drops every record equal to one just taken, so 250 records with step
                // 100 give queries of 100, 100 and 50; a record repeated later in the list is
                // removed along with its first occurrence.
                rest.RemoveAll(part.Contains);
            }

            return q.ToArray();
        }

        public string InsertQuery(string table, Record vals, string exclude)
        {
            // extra...
            return InsertWithIDQuery(table, vals, exclude) + "; SELECT LAST_INSERT_ID(); "; 
        }

        /// <summary>
        /// Builds a single-row INSERT with backticked column names, skipping excluded keys, without
        /// the trailing id query.
        /// </summary>
        public string InsertWithIDQuery(string table, Record vals, string exclude)
        {
            List<string> fields = new List<string>();
            List<string> values = new List<string>();

            List<string> lexclude = new List<string>(exclude.Split(new char[] { ';', ',', ' ' }));
        
            foreach (string key in vals.Keys)
            {
                if (!lexclude.Contains(key))
                {
                    fields.Add("`" + key + "`");   // need escape on field names
                    values.Add(DB.Format.Value(vals[key]));
                }
            }

            return string.Format("INSERT INTO {0} ({1}) VALUES({2})",
                            table, 
                            string.Join(",", fields.ToArray()),
                            string.Join(",", values.ToArray()));
        }

        /// <summary>
        /// Keys and values are inserted as given, with no quoting or escaping; each value is read
        /// with as string, so a non-string value becomes null and String.Join writes an empty entry
        /// for it.
        /// </summary>
        public string InsertPlain(string table, Record vals)
        {
            List<string> fields = new List<string>();
            List<string> values = new List<string>();

            foreach (string key in vals.Keys)
            {
                fields.Add(key);
                values.Add(vals[key] as string);
            }

            return string.Format("INSERT INTO {0} ({1}) VALUES({2})",
                            table,
                            string.Join(",", fields.ToArray()),
                            string.Join(",", values.ToArray()));
        }
    }

}
