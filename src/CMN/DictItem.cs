/*
 * Wraps a database row carrying an id and a "name" column as a lookup entry. Lists of entries are
 * loaded through the generic DBItem base, then searched linearly by id, either in a loaded list or
 * in a ComboBox's item collection.
 */
using System.Windows.Forms;

namespace CMN {
    public class DictItem : DBItem<DictItem> {

        public static bool LoadList(System.Data.IDbConnection conn, string query, List_t results) {
            return DBItem<DictItem>.LoadList(conn, query, results);
        }

        public static bool LoadList(sql.database db, string query, List_t results) {
            return DBItem<DictItem>.LoadList(db.Open, query, results);
        }

        public static DictItem FindItem(uint id, List_t list) {
            foreach (DictItem item in list)
                if (item.Id == id)
                    return item;

            return null;
        }

        /// <summary>
        /// Returns an empty string rather than null when no entry has the id.
        /// </summary>
        public static string FindName(uint id, List_t list) {
            DictItem n = FindItem(id, list);

            return n != null ? n.Name : "";
        }

        /// <summary>
        /// Entries that are not DictItem are skipped but still advance the position, so the result
        /// matches the ComboBox index; -1 means not found.
        /// </summary>
        public static int IndexOf(uint id, ComboBox cob) {
            int i = 0;
            foreach (object obj in cob.Items) {
                DictItem itm = obj as DictItem;

                if (itm != null && itm.Id == id)
                    return i;

                i++;
            }

            return -1;
        }

        /// <summary>
        /// Gives 0 when the entry at the index is not a DictItem.
        /// </summary>
        public static uint IdOf(int index, ComboBox cob) {
            DictItem itm = cob.Items[index] as DictItem;

            if (itm != null)
                return itm.Id;

            return 0;
        }

        /// <summary>
        /// Builds an entry in memory only, for choices that have no database row.
        /// </summary>
        public static DictItem Special(uint id, string name) {
            return new DictItem { Id = id, Name = name };
        }


        public string Name {
            get { return getString("name"); }
            set { set("name", value); }
        }
    }
}
