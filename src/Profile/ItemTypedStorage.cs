/*
 * Keeps one ItemStorage per exact runtime type, creating it on first use, so an item of a derived
 * type never lands in its base type's storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Profile
{
    /// <summary>
    /// descendant from Dictionary<Type, ItemStorage> provide storage items separated on types
    /// </summary>
    public class ItemTypedStorage : Dictionary<Type, ItemStorage>
    {
        private void CheckType(Type itemType)
        {
            // A null type gets no entry, so Get(null) then fails on the indexer with
            // ArgumentNullException.
            if (itemType != null && !ContainsKey(itemType))
            {
                this[itemType] = new ItemStorage(itemType);
            }
        }
        public ItemStorage Get(Type itemType)
        {
            CheckType(itemType);
            return this[itemType];
        }
        public List<ItemStorage> Get(Type[] itemTypes)
        {
            List<ItemStorage> ret = new List<ItemStorage>();
            foreach (Type t in itemTypes)
            {
                ret.Add(Get(t));
            }
            return ret;
        }

        public void AddItem(object item)
        {
            if (item != null)
            {
                Type t = item.GetType();
                CheckType(t);
                this[t].Add(item);
            }
        }

        public void RemoveItem(object item)
        {
            if (item != null)
            {
                Type t = item.GetType();
                // Creates an empty storage for a type not seen before, even though it holds
                // nothing to remove.
                CheckType(t);
                this[t].Remove(item);
            }
        }
    }
}
