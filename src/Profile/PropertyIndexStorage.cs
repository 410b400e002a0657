/*
 * Three in-memory indexes that find objects through reflection. IdItemStorage keys items by their
 * Id. PropertyIndexStorage maps a property name and value to every item holding that value,
 * reading the names from the item's IndexedProperties. PropertyUniqueStorage maps them to a single
 * item, reading UniqueProperties. Objects that don't implement the matching interface are ignored
 * by both Add and Remove. Remove reads the current property values, so an item must be removed
 * before a property it is indexed by changes, or its old entry stays behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Profile
{
    public class IdItemStorage
    {
        private Dictionary<uint, IIdItem> items_ = new Dictionary<uint, IIdItem>();

        public void Add(object t)
        {
            // The check is made against the runtime type's interfaces, so the as cast below always
            // yields the item.
            if (t != null && t.GetType().GetInterfaces().Contains(typeof(IIdItem)))
            {
                IIdItem item = t as IIdItem;
                // Dictionary.Add throws ArgumentException when another item already has this Id.
                // Remove of an absent Id does nothing.
                items_.Add(item.Id, item);
            }

        }
        public void Remove(object t)
        {
            if (t != null && t.GetType().GetInterfaces().Contains(typeof(IIdItem)))
            {
                IIdItem item = t as IIdItem;
                items_.Remove(item.Id);
            }

        }
    }

    public class PropertyIndexStorage
    {
        #region controller for new element adding
        /// <summary>
        /// The outer key is the property name. The inner key is the property value, compared by its
        /// Equals and GetHashCode. The list holds every item with that value.
        /// </summary>
        public class Dict_t : Dictionary<string, Dictionary<object, List<IPropertyIndex>>> {}

        Dict_t items_ = new Dict_t();
        public void Add(object t)
        {
            if (t != null && t.GetType().GetInterfaces().Contains(typeof(IPropertyIndex)))
            {
                // The type must expose a public IndexedProperties property returning string[].
                // Names that match no public property, or whose value is null, are skipped.
                PropertyInfo idxProp = t.GetType().GetProperty("IndexedProperties");
                string[] propNames = idxProp.GetValue(t, null) as string[];
                foreach (string name in propNames)
                {
                    idxProp = t.GetType().GetProperty(name);
                    object val = null;
                    if (idxProp != null)
                    {
                        val = idxProp.GetValue(t, null);
                    }
                    if (val != null)
                    {
                        if (! items_.ContainsKey(name))
                        {
                            items_[name] = new Dictionary<object, List<IPropertyIndex>>();
                        }
                        if (!items_[name].ContainsKey(val))
                        {
                            items_[name][val] = new List<IPropertyIndex>();
                        }
                        // There is no duplicate check, so adding the same item twice lists it
                        // twice.
                        items_[name][val].Add(t as IPropertyIndex);
                    }
                }
            }
        }
        #endregion
        #region controller for element deletion
        public void Remove(object t)
        {
            if (t != null && t.GetType().GetInterfaces().Contains(typeof(IPropertyIndex)))
            {
                PropertyInfo idxProp = t.GetType().GetProperty("IndexedProperties");
                string[] propNames = idxProp.GetValue(t, null) as string[];
                foreach (string name in propNames)
                {
                    idxProp = t.GetType().GetProperty(name);
                    object val = null;
                    if (idxProp != null)
                    {
                        val = idxProp.GetValue(t, null);
                    }

                    if (val != null && items_.ContainsKey(name) && items_[name].ContainsKey(val))
                    {
                        // Removes one occurrence. The emptied list and its keys stay in the
                        // dictionary.
                        items_[name][val].Remove(t as IPropertyIndex);
                    }
                }
            }
        }
        #endregion

    }

    public class PropertyUniqueStorage
    {
        #region controller for new element adding
        /// <summary>
        /// Same shape as the index above, but each value maps to exactly one item.
        /// </summary>
        public class Dict_t : Dictionary<string, Dictionary<object, IPropertyUniqueIndex>> { }

        Dict_t items_ = new Dict_t();
        public void Add(object t)
        {
            if (t != null && t.GetType().GetInterfaces().Contains(typeof(IPropertyUniqueIndex)))
            {
                PropertyInfo idxProp = t.GetType().GetProperty("UniqueProperties");
                string[] propNames = idxProp.GetValue(t, null) as string[];
                foreach (string name in propNames)
                {
                    idxProp = t.GetType().GetProperty(name);
                    object val = null;
                    if (idxProp != null)
                    {
                        val = idxProp.GetValue(t, null);
                    }

                    if (val != null)
                    {
                        if (!items_.ContainsKey(name))
                        {
                            items_[name] = new Dictionary<object, IPropertyUniqueIndex>();
                        }
                        // Dictionary.Add throws when another item already holds this value for
                        // this property. Properties handled earlier in the same call stay indexed.
                        items_[name].Add(val, t as IPropertyUniqueIndex);
                    }
                }
            }
        }
        #endregion
        #region controller for element deletion
        public void Remove(object t)
        {
            if (t != null && t.GetType().GetInterfaces().Contains(typeof(IPropertyUniqueIndex)))
            {
                PropertyInfo idxProp = t.GetType().GetProperty("UniqueProperties");
                string[] propNames = idxProp.GetValue(t, null) as string[];
                foreach (string name in propNames)
                {
                    idxProp = t.GetType().GetProperty(name);
                    object val = null;
                    if (idxProp != null)
                    {
                        val = idxProp.GetValue(t, null);
                    }

                    if (val != null && items_.ContainsKey(name) && items_[name].ContainsKey(val) && items_[name][val] == t)
                    {
                        // Removes the entry for this value only when t holds it.
                        items_[name].Remove(val);
                    }
                }
            }
        }
        #endregion

    }
}
