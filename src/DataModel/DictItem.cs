/*
 * Holds an id-and-name record read from a database row, with static helpers that load records into
 * a list, find them by id, and map ids to and from ComboBox positions. Lookups scan in order, so
 * with duplicate ids the first match wins.
 */
using System;
using System.Data;
using System.Windows.Forms;
using static Sql;

namespace DataModel
{
    public class DictItem : IdObject<DictItem>
    {
        //
        // overrides & polymorphism
        //

        public override Boolean InitMembers(IDbConnection conn, IDbTransaction tran)
        { return true; }

        /// <summary>
        /// Any exception from either column read is swallowed and reported as false, which can
        /// leave the item partly filled.
        /// </summary>
        public override Boolean Read(IDataReader r)
        {
            try
            {
                ReadUInt(r, "id", ref this.id_);
                ReadString(r, "name", ref this.name_);
                return true;
            }
            catch (Exception)
            { }
            return false;
        }

        //
        // utilities
        //

        new public static Boolean LoadList(String query, List_t results)
        { return Sql.LoadList<DictItem>(query, results); }

        public static DictItem FindItem(UInt32 id, List_t list)
        {
            foreach (DictItem item in list)
            {
                if (item.Id == id) return item;
            }
            return null;
        }

        public static String FindName(UInt32 id, List_t list)
        {
            DictItem item = FindItem(id, list);
            // An unknown id yields an empty string, the same as an item whose name is empty.
            return (item != null) ? item.Name : "";
        }

        public static int IndexOf(UInt32 id, ComboBox cob)
        {
            int index = 0;
            foreach (object item in cob.Items)
            {
                // Non-DictItem entries are skipped but still counted, so the result stays a true
                // combo box index.
                DictItem dict_item = item as DictItem;
                if (dict_item != null && dict_item.Id == id) return index;
                ++index;
            }
            return -1;
        }

        public static UInt32 IdOf(int index, ComboBox cob)
        {
            DictItem dict_item = cob.Items[index] as DictItem;
            // An entry that is not a DictItem maps to id 0.
            return (dict_item != null) ? dict_item.id_ : 0;
        }

        public static DictItem Special(UInt32 id, String name)
        { return new DictItem { id_ = id, name_ = name }; }

        //
        // properties
        //
        public String Name
        {
            get { return this.name_; }
            set { this.name_ = value; }
        }

        //
        // member variables
        //
        private String name_ = "";
    }
}
