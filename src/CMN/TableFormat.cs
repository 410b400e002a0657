/*
 * Describes how a table is shown and edited: a name and title plus per-field settings keyed by
 * field name, such as titles, labels, masks, lengths, types, read-only and not-null flags.
 * FieldList combines the field selection with a data reader to decide which columns to use. The
 * masks, lengths and types dictionaries are created with the object and handed out directly, so
 * callers fill them through the returned dictionaries. Titles, labels and flags go through the
 * setter methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CMN
{
    public class TableFormat
    {
        /// <summary>
        /// Data kinds stored per field in FieldTypes.
        /// </summary>
        public enum Type
        {
            Unknown,
            Integer,
            String,
            Text,
            DateTime,
            Boolean,
            Double
        }
        public TableFormat(string name, string title)
        {
            name_ = name;
            title_ = title;
        }
        public string Name
        {
            get { return name_; }
            set { name_ = value; }
        }
        public string Title
        {
            get { return title_; }
            set { title_ = value; }
        }
        /// <summary>
        /// Null means no explicit selection; FieldList then takes every reader column.
        /// </summary>
        public List<string> UsedFields
        {
            get { return usedFields_; }
            set { usedFields_ = value; }
        }
        public List<string> UnUsedFields
        {
            get { return unUsedFields_; }
            set { unUsedFields_ = value; }
        }
        public List<string> ReadOnlyFields
        {
            get { return readOnlyFields_; }
            set { readOnlyFields_ = value; }
        }
        /// <summary>
        /// Creates the list on first use and ignores names already present.
        /// </summary>
        public void SetReadOnlyField(string name)
        {
            if (readOnlyFields_ == null)
                readOnlyFields_ = new List<string>();
            if (!readOnlyFields_.Contains(name))
                readOnlyFields_.Add(name);
        }
        public bool IsReadOnly(string name)
        {
            if (readOnlyFields_ == null)
                return false;
            return readOnlyFields_.Contains(name);
        }
        public Dictionary<string, string> FieldMasks
        {
            get { return masks_; }
        }

        public void SetFieldTitle(string name, string title)
        {
            titles_[name] = title;
        }

        /// <summary>
        /// Returns null for a field without a title rather than throwing.
        /// </summary>
        public string FieldTitle(string name)
        {
            if (!titles_.ContainsKey(name))
                return null;
            return titles_[name];
        }

        public bool ContainFieldLabel(string name, string label)
        {
            if (!labels_.ContainsKey(name))
                return false;
            return labels_[name].Contains(label);
        }
        /// <summary>
        /// Returns null, not an empty list, for a field that never got a label.
        /// </summary>
        public List<string> FieldLabels(string name)
        {
            if (!labels_.ContainsKey(name))
                return null;
            return labels_[name];
        }
        /// <summary>
        /// Does not check for duplicates, so the same label can be added twice.
        /// </summary>
        public void AddFieldLabel(string name, string label)
        {
            if (!labels_.ContainsKey(name))
                labels_[name] = new List<string>();
            labels_[name].Add(label);
        }
        public Dictionary<string, uint> FieldLengths
        {
            get { return lengths_; }
        }

        public Dictionary<string, Type> FieldTypes
        {
            get { return types_; }
        }
        public void SetNotNullField(string name)
        {
            if (!notnull_.Contains(name))
                notnull_.Add(name);
        }
        public bool IsNotNull(string name)
        {
            return notnull_.Contains(name);
        }
        /// <summary>
        /// Starts from UsedFields, or from every reader column in reader order when that is null,
        /// then drops each name listed in UnUsedFields. Example: reader columns id, name, pwd with
        /// UnUsedFields { "pwd" } give id, name.
        /// </summary>
        public static List<string> FieldList(System.Data.IDataReader r, TableFormat format)
        {
            int n = r.FieldCount;
            List<string> fields = format.UsedFields;
            if (fields == null)
            {
                fields = new List<string>();
                for (int i = 0; i < n; i++)
                    fields.Add(r.GetName(i));
            }
            if (format.UnUsedFields != null)
                foreach (string field in format.UnUsedFields)
                    fields.Remove(field);
            return fields;
        }
        /// <summary>
        /// Null in these three list fields means the setting is not configured, and the accessors
        /// and helpers check for it before use; the collections below always exist.
        /// </summary>
        private List<string> usedFields_ = null;
        private List<string> unUsedFields_ = null;
        private List<string> readOnlyFields_ = null;
        private string name_ = "";
        private string title_ = "";
        private Dictionary<string, string> masks_ = new Dictionary<string, string>();
        private Dictionary<string, string> titles_ = new Dictionary<string, string>();
        private Dictionary<string, List<string>> labels_ = new Dictionary<string, List<string>>();
        private Dictionary<string, uint> lengths_ = new Dictionary<string, uint>();
        private Dictionary<string, Type> types_ = new Dictionary<string, Type>();
        private List<string> notnull_ = new List<string>();
    }
}
