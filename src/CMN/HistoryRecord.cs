/*
 * Writes and reads change history rows in the "history" table, keyed by object type, object id and
 * a reference value. Long values are written as several rows of at most 245 characters, with a
 * "<->" marker on every chunk but the last. The private Load joins those chunks back together, and
 * also joins rows for the same object written within 200 ms of each other. Decoders fetch several
 * object types, order the results by time and turn one record into display text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TELBELIA.Persistence.Facade.Common;

namespace CMN {
    public class HistoryRecord : DBItem<HistoryRecord> {
        /// <summary>
        /// Maps object type codes to display names; when it is null or lacks a code, the raw number
        /// is shown, and a DefaultDecoder built with no types takes its keys.
        /// </summary>
        public static Dictionary<uint, string> NameDict = null;

        public string ObjectTypeName {
            get {
                return
                    ((NameDict != null) && NameDict.ContainsKey(ObjectType)) ?
                        NameDict[ObjectType] :
                        ObjectType.ToString();
            }
        }

        /// <summary>
        /// Records a removal as a row with a null value; type 0 marks an untracked object, so
        /// nothing is written and the call reports success.
        /// </summary>
        public static bool RemoveItem(Sql.HistoryObject obj, IDbConnection conn, IDbTransaction tran, ref string err) {
            if (obj.GetHistoryType() == 0)
                return true;

            HistoryRecord item = new HistoryRecord(obj.GetHistoryId(), obj.GetHistoryType(), null, (uint)CommonUserService.Current.UserId, obj.GetHistoryRefValue());

            return item.DBCreate(conn, tran, ref err);
        }

        public static bool UpdateItem(Sql.HistoryObject obj, IDbConnection conn, IDbTransaction tran, ref string err) {
            if (obj.GetHistoryType() == 0)
                return true;

            return UpdateItem(conn, tran, ref err, obj.GetHistoryId(), obj.GetHistoryType(), obj.GetHistoryValue(), obj.GetHistoryRefValue());
        }

        /// <summary>
        /// Chunks are 245 characters long, so a 500-character value gives rows of 245, 245 and 10
        /// characters, and the first two get "&lt;-&gt;" appended so the private Load can rejoin
        /// them.
        /// </summary>
        public static bool UpdateItem(IDbConnection conn, IDbTransaction tran, ref string err, uint objectId, uint objectType, string objectValue, int refValue) {
            List<string> parts = new List<string>();

            for (int i = 0; i < objectValue.Length; i += 245)
                if (i + 245 > objectValue.Length)
                    parts.Add(objectValue.Substring(i));
                else
                    parts.Add(objectValue.Substring(i, 245));
            // An empty value is recorded too.
            if (parts.Count == 0)
                parts.Add(objectValue);

            // There is always at least one part, so res is always assigned; the first failed
            // insert stops the loop, and the rows already written stay in the transaction.
            bool res = false;
            for (int i = 0; i < parts.Count; i++) {
                HistoryRecord item = new HistoryRecord(objectId, objectType,
                    (parts.Count > 1) && (i < parts.Count - 1) ? parts[i] + "<->" : parts[i],
                    (uint)CommonUserService.Current.UserId, refValue);

                res = item.DBCreate(conn, tran, ref err);

                if (!res)
                    break;
            }

            return res;
        }

        public HistoryRecord() { }

        public HistoryRecord(uint objectId, uint objectType, string objectValue, uint user, int refValue) {
            set("obj_id", objectId);
            set("obj_type", objectType);
            set("obj_value", objectValue);
            set("userrecord", user);
            set("ref_value", refValue);
        }

        public uint ObjectType { get { return getUInt("obj_type"); } }

        public uint ObjectId { get { return getUInt("obj_id"); } }

        private static string tbl_ = "history";

        protected override string DBTable() {
            return tbl_;
        }

        /// <summary>
        /// The type goes in through a {0} placeholder filled only after the date clauses are
        /// appended; results come back in ascending id order, which the chunk merge relies on.
        /// </summary>
        public static bool Load(IDbConnection conn, uint objectType, DTime from, DTime to, List_t result, string valueFilter) {
            string query =
                "select * from history where obj_type={0} ";

            if (from != null)
                query += string.Format(" and daterecord>={0} ", DB.Format.Value(from));

            if (to != null)
                query += string.Format(" and daterecord<={0} ", DB.Format.Value(to));

            query += @" order by id asc";
            query = string.Format(query, objectType);

            return Load(conn, query, result, valueFilter);
        }

        public static bool Load(IDbConnection conn, uint objectType, uint objectId, int refValue, DTime from, DTime to, string valueFilter, List_t result) {
            string query =
                "select * from history where obj_type={0} and obj_id={1} and ref_value={2} ";

            if (from != null)
                query += string.Format(" and daterecord>={0} ", DB.Format.Value(from));

            if (to != null)
                query += string.Format(" and daterecord<={0} ", DB.Format.Value(to));

            query += @" order by id asc ";
            query = string.Format(query, objectType, objectId, refValue);

            return Load(conn, query, result, valueFilter);
        }

        /// <summary>
        /// An objectId of 0 selects history for every object of the type.
        /// </summary>
        public static bool Load(IDbConnection conn, uint objectType, uint objectId, DTime from, DTime to, string valueFilter, List_t result) {
            if (objectId == 0)
                return Load(conn, objectType, from, to, result, valueFilter);

            string query =
                "select * from history where obj_type={0} and obj_id={1} ";

            if (from != null)
                query += string.Format(" and daterecord>={0} ", DB.Format.Value(from));

            if (to != null)
                query += string.Format(" and daterecord<={0} ", DB.Format.Value(to));

            query += @" order by id asc ";
            query = string.Format(query, objectType, objectId);

            return Load(conn, query, result, valueFilter);
        }

        /// <summary>
        /// Rows are grouped by type and id, and a group keeps the date of its first row. A new row
        /// joins the group when it is under 200 ms after that first row, or when the group's value
        /// still ends with "&lt;-&gt;". For example, rows at .000 and .150 merge, and a row at .300
        /// merges only if a chunk marker is pending. All markers are stripped from the joined text.
        /// </summary>
        private static bool Load(IDbConnection conn, string query, List_t result, string valueFilter) {
            TimeSpan delta = new TimeSpan(0, 0, 0, 0, 200);
            List_t db_res = new List_t();
            bool load_ok = DBItem<HistoryRecord>.LoadList(DB.QueryCommand(query, conn, null), db_res);
            if (load_ok) {
                Dictionary<string, HistoryRecord> history = new Dictionary<string, HistoryRecord>();
                List_t records = new List_t();

                // connect items
                foreach (HistoryRecord item in db_res) {
                    string key = item.ObjectType.ToString() + "_" + item.ObjectId.ToString();
                    if (!history.ContainsKey(key))
                        records.Add(history[key] = item);
                    else {
                        if (((item.DateRecord - history[key].DateRecord) < delta) ||
                            history[key].getString("obj_value").EndsWith("<->")) {
                            string val = history[key].getString("obj_value").Replace("<->", "") + item.getString("obj_value");
                            history[key].set("obj_value", val);
                        } else
                            records.Add(history[key] = item);
                    }
                }

                foreach (HistoryRecord it in records) {
                    // The filter runs after merging, so a match that spans chunk boundaries is
                    // still found; an empty filter keeps every record.
                    if ((valueFilter.Length == 0) || it.GetHistoryValue().Contains(valueFilter))
                        result.Add(it);
                }
            }

            return load_ok;
        }

        public uint UserId { get { return getUInt("userrecord", 0); } }

        public string UserName { get { return CommonUserService.GetUserName((int)UserId); } }

        public DateTime DateRecord { get { return (DateTime)getDate("daterecord"); } }



        /// <summary>
        /// Supplies a titled history view: Load fills a list of records for a time range and
        /// object, and Text renders one record.
        /// </summary>
        public abstract class Decoder {
            public abstract bool Load(IDbConnection conn, List_t result, DTime from, DTime to, uint objectId);
            public abstract string Title { get; }
            public abstract string Text(HistoryRecord item);
        }


        public class DefaultDecoder : Decoder {
            public uint ObjectId = 0;

            private uint[] types_ = new uint[] { };
            private string title_ = "";

            public string ValueFilter = "";

            /// <summary>
            /// An empty type list means every type known in NameDict at construction time; if
            /// NameDict is still null then, the decoder loads nothing.
            /// </summary>
            public DefaultDecoder(uint[] types, string title) {
                types_ = types;
                title_ = title;
                if ((types_.Length == 0) && (NameDict != null))
                    types_ = NameDict.Keys.ToArray();
            }

            public override bool Load(IDbConnection conn, List_t result, DTime from, DTime to, uint objectId) {
                // A nonzero ObjectId field takes precedence over the argument.
                if (ObjectId > 0)
                    objectId = ObjectId;

                bool res = true;
                // Records from all types are bucketed by exact timestamp and then emitted in
                // sorted time order. Records sharing a timestamp keep the order of types_ and then
                // ascending id. A failure on any type stops the loop and adds nothing to result.
                Dictionary<DateTime, List_t> byTimeHistory = new Dictionary<DateTime, List_t>();
                foreach (uint tp in types_) {
                    List_t res_ = new List_t();
                    res = HistoryRecord.Load(conn, tp, objectId, from, to, ValueFilter, res_);
                    if (!res)
                        break;

                    foreach (HistoryRecord item in res_) {
                        if (!byTimeHistory.ContainsKey(item.DateRecord))
                            byTimeHistory[item.DateRecord] = new List_t();

                        byTimeHistory[item.DateRecord].Add(item);
                    }
                }

                if (res) {
                    List<DateTime> allTimes = byTimeHistory.Keys.ToList();
                    allTimes.Sort();

                    foreach (DateTime t in allTimes)
                        result.AddRange(byTimeHistory[t]);
                }

                return res;
            }

            public override string Title { get { return title_; } }

            public override string Text(HistoryRecord item) {
                string txt = "";

                if (item != null) {
                    uint oid = item.ObjectId;
                    // "<=>" becomes ": " and "<;>" becomes a line break, under a leading id line;
                    // a null item yields an empty string.
                    string value = item.getString("obj_value").Replace("<=>", ": ").Replace("<;>", "\n");
                    txt += "id: " + oid.ToString() + "\n";

                    txt += value;
                }
                return txt;
            }
        }

    }
}
