/*
 * Keeps a lazily loaded, process-wide list of languages read from the languages table, and looks
 * entries up by numeric id or by code. The first read of Items calls Init, which loads every row
 * through LoadList over the General database connection. Both Find overloads scan that cached list
 * in order.
 */
using System;
using System.Data;

namespace CMN
{
    public class Language : DBItem<Language>
    {
        private static void Init()
        {
            // The list loads only while items_ is still null, so later calls reuse the cached rows
            // until LoadList is called again.
            if (items_ == null)
            {
                LoadList(Database.Open, null);
            }
        }

        /// <summary>
        /// Returns the first language whose Id matches, or null when none matches or the list is
        /// empty.
        /// </summary>
        public static Language Find(uint id)
        {
            foreach (Language language in Items)
            {
                if (language.Id == id)
                {
                    return language;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses exact, case-sensitive string equality, so "EN" does not match a stored "en".
        /// </summary>
        public static Language Find(string code)
        {
            foreach (Language language in Items)
            {
                if (language.Code == code)
                {
                    return language;
                }
            }
            return null;
        }
        public static string Table = "languages";
        public static sql.database Database = sql.database.General;
        public static string CodeField = "code";
        public static string NameField = "name";

        /*************************************************
         * Accessors
         *************************************************/

        public string Code
        {
            get
            {
                return getString(CodeField);
            }
        }

        public string Name
        {
            get
            {
                return getString(NameField);
            }
        }

        public string FullName
        {
            get
            {
                // For code "en" and name "English" this yields "en - English".
                return String.Format("{0} - {1}", Code, Name);
            }
        }

        /// <summary>
        /// Hides the base Items so that reading it triggers the lazy load first.
        /// </summary>
        public static new DBItem<Language>.List_t Items
        {
            get
            {
                Init();
                return items_;
            }
        }

        public static new bool LoadList(IDbConnection conn, IDbTransaction tran)
        {
            // The new list is assigned before the query runs, so Init will not reload even if the
            // query then fails and leaves the list empty.
            items_ = new DBItem<Language>.List_t();
            return DBItem<Language>.LoadList(DB.QueryCommand("select * from " + Table, conn, tran), items_);
        }

        private static DBItem<Language>.List_t items_ = null;
    }
}
