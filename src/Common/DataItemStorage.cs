/*
 * Keeps data items grouped by their runtime type and then by day, and answers date queries over
 * them. DataItemStorage holds the items of one type: dated ones go into buckets by the day part of
 * Date, and undated ones go into a separate list. DataItemMultiStorage maps each item's runtime
 * type to its own storage, which is created on the first AddItem. The static helpers on
 * StateDataItem read a type's items through GetItems and pick the item whose State applies on a
 * date or within an interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    //Hrani podatke posameznega tipa
    public class DataItemStorage
    {

        SortedList<DateTime, List<DataItem>> changableItems_ = new SortedList<DateTime, List<DataItem>>();
        List<DataItem> unchangableItems_ = new List<DataItem>();

        public void Add(DataItem t) {

            // Items without a Date go to the undated list. The key holds only the day, so items
            // with different times on the same day share one bucket and keep their insertion
            // order.
            if (t.Date != null)
            {

                if (!changableItems_.ContainsKey(t.Date.Date))
                    changableItems_[t.Date.Date] = new List<DataItem>();

                changableItems_[t.Date.Date].Add(t);
            }
            else
                unchangableItems_.Add(t);
        }

        public void Remove(DataItem t)
        {
            // Removing the last item of a day leaves that key with an empty list, which the
            // enumerating members simply pass over.
            if (t.Date != null)
            {
                if (changableItems_.ContainsKey(t.Date.Date))
                    changableItems_[t.Date.Date].Remove(t);
            }
            else
                unchangableItems_.Remove(t);
        }


        /// <summary>
        /// Dated items come first, earliest day first, followed by all undated items in insertion
        /// order; each call builds a new list.
        /// </summary>
        public List<DataItem> Items {
            get {

                List<DataItem> result = new List<DataItem>();

                List<DateTime> chdates = changableItems_.Keys.ToList();
                chdates.Sort();

                foreach (var key in chdates)
                    foreach (DataItem di in changableItems_[key])
                        result.Add(di);

                foreach (DataItem di in unchangableItems_)
                    result.Add(di);

                return result;
            }
        }


        /// <summary>
        /// Each day's list is inserted at the front in ascending key order, so later days come
        /// first while items within a day keep their order: days 1 [a, b] and 2 [c] give [c, a, b].
        /// Undated items are left out.
        /// </summary>
        public DataItem[] ReversedItems {
            get {

                List<DataItem> result = new List<DataItem>();
                foreach (var key in changableItems_.Keys)
                    result.InsertRange(0, changableItems_[key]);

                return result.ToArray();
            }

        }


        /// <summary>
        /// Any undated item wins outright, with no date check. Otherwise the result is the first
        /// dated item, by day and then insertion, whose ActiveOnDate accepts the date, or null.
        /// </summary>
        public DataItem FirstActiveOnDate(DateTime date)
        {
            if (unchangableItems_.Count > 0)
                return unchangableItems_[0];

            List<DateTime> dates = changableItems_.Keys.ToList();
            dates.Sort();
            foreach (var ed in dates)
                foreach (var setPoint in changableItems_[ed])
                    if (setPoint.ActiveOnDate(date))
                        return setPoint;
            return null;
        }

        public List<DataItem> ActiveOnDate(DateTime date)
        {
            List<DataItem> result = new List<DataItem>();

            result.AddRange(unchangableItems_);

            List<DateTime> dates = changableItems_.Keys.ToList();
            dates.Sort();
            foreach (var ed in dates)
                foreach (var sp in changableItems_[ed])
                    if (sp.ActiveOnDate(date))
                        result.Add(sp);
            return result;
        }

    }


    //Hrani listo za vsak DataItem  type posebej
    public class DataItemMultiStorage: Dictionary<Type, DataItemStorage>
    {

        /// <summary>
        /// Holds the descriptions registered through AddType, kept apart from the item storages, so
        /// a type can be described without holding any items.
        /// </summary>
        Dictionary<Type, DataItemDescription> types_ = new Dictionary<Type, DataItemDescription>();

        public void AddType(DataItemDescription d)
        {
            types_[d.Type] = d;
        }

        public DataItemDescription Type(Type t)
        {
            if (types_.ContainsKey(t))
                return types_[t];
            return null;
        }

        public DataItem FirstActiveOnDate(DateTime date, Type itemType)
        {
            if (itemType != null && ContainsKey(itemType))
                return this[itemType].FirstActiveOnDate(date);
            return null;
        }

        /// <summary>
        /// Returns null rather than an empty list when the type is null or has no storage, unlike
        /// GetItems.
        /// </summary>
        public List<DataItem> ActiveOnDate(DateTime date, Type itemType)
        {
            if (itemType != null && ContainsKey(itemType))
                return this[itemType].ActiveOnDate(date);
            return null;
        }

        /// <summary>
        /// With reverse the whole array is flipped, so items of the same day then come out in
        /// reverse insertion order.
        /// </summary>
        public static DataItem[] Sort(List<DataItem> list, bool reverse = false)
        {
            // Items of the same day keep their order.
            DataItem[] result = list.OrderBy(di => di.Date.Date).ToArray();
            if (reverse)
                Array.Reverse(result);

            return result;
        }

        public DataItem[] ReversedItems(Type itemType)
        {

            List<DataItem> result = new List<DataItem>();
            if (itemType != null && ContainsKey(itemType))
                result.AddRange(this[itemType].ReversedItems);

            return result.ToArray();
        }

        /// <summary>
        /// Returns the storage's own ordering, dated items by day and then undated ones; a null or
        /// unknown type gives an empty list.
        /// </summary>
        public List<DataItem> GetItems(Type itemType)
        {
            if (itemType != null && ContainsKey(itemType))
                return this[itemType].Items;
            return new List<DataItem>();
        }


        public List<DataItem> GetItems(Type[] itemTypes)
        {
            List<DataItem> result = new List<DataItem>();
            foreach (Type type in itemTypes)
                result.AddRange(GetItems(type));
            return result;
        }

        //Brise celoten storage
        public  void ClearItems(Type t)
        {
            Remove(t);
        }

        public void AddItems(List<DataItem> items)
        {
            foreach (DataItem d in items)
                AddItem(d);
        }

        /// <summary>
        /// Items are filed under their exact runtime type, so a subclass instance is not found when
        /// querying its base type; null is ignored.
        /// </summary>
        public void AddItem(DataItem item)
        {
            if (item != null)
            {
                Type itemType = item.GetType();

                if (!ContainsKey(itemType))
                    this[itemType] = new DataItemStorage();

                this[itemType].Add(item);
            }
        }

        public void RemoveItem(DataItem item) {
            if (item != null)
            {
                Type itemType = item.GetType();

                if (ContainsKey(itemType))
                    this[itemType].Remove(item);
            }
        }

    }

    public abstract class StateDataItem: DataItem
    {
        /// <summary>
        /// Name of the field behind State; subclasses can override it to store the state under
        /// another name.
        /// </summary>
        protected virtual string f_state { get{ return "state"; } }

        public uint State { get { return getUInt(f_state); } set { @set(f_state, value); } }

        /// <summary>
        /// Walks the items in GetItems order and keeps the item on or before the date where the
        /// current run of equal State values began. A later item replaces the result only if its
        /// day is not earlier and its state differs: days 1, 2, 3 with states 1, 1, 2 give the
        /// day-1 item for day 2 and the day-3 item for day 3. With extended, when nothing qualifies
        /// and the first item lies after the date, that first item is returned.
        /// </summary>
        public static StateDataItem DistinctItemOnDate(DateTime date, DataItemMultiStorage storage, Type type, bool extended)
        {

            StateDataItem result = null;

            List<DataItem> items = storage.GetItems(type);

            foreach (StateDataItem i in items)
            {

                if (i.Date.Date <= date)
                    if (result == null || result.Date.Date <= i.Date.Date)
                        if (result == null || result.State != i.State) 
                            result = i; 

            }
            

            //Če še nismo našli, vzamemo prvo TO DOLOČA ALI ŽELIMO
            if (extended && result == null && items.Count > 0 && items[0].Date.Date > date)
                result = items[0] as StateDataItem;

            return result;
        }


        public static StateDataItem ItemOnDate(DateTime date, DataItemMultiStorage storage, Type type)
        {
            return ItemOnDate(date, storage, type, false);
        }

        /// <summary>
        /// Keeps items before to, dropping those older than the latest day at or before from, so
        /// the item in force at from is included. For example, days 1, 3, 5, 7 with from 4 and to 7
        /// give days 3 and 5. If no item is at or before from, every item before to stays.
        /// </summary>
        public static StateDataItem[] ItemsInInterval(DateTime from, DateTime to, DataItemMultiStorage storage, Type type)
        {
            List<DataItem> items = storage.GetItems(type).Where(i => i.Date.Date < to).ToList();
            List<DataItem> lastItems = items.Where(s => s.Date.Date <= from).ToList();
            DateTime? lastDate = lastItems.Any() ? (DateTime?)lastItems.Select(s => s.Date.Date).Max() : null;
            if (lastDate != null) items.RemoveAll(s => s.Date.Date < lastDate);
            return items.Cast<StateDataItem>().ToArray();
        }

        /// <summary>
        /// Sorts by Date.Value and takes the last item whose day is on or before the date, so on a
        /// shared day the latest Date.Value wins. With extended, it falls back to the earliest item
        /// when all items lie after the date.
        /// </summary>
        public static StateDataItem ItemOnDate(DateTime date, DataItemMultiStorage storage, Type type, bool extended)
        {
            List<DataItem> items = storage.GetItems(type);

            items = items.OrderBy(i => i.Date.Value).ToList();

            StateDataItem result = items.LastOrDefault(i => i.Date.Date <= date) as StateDataItem;

            //Če še nismo našli, vzamemo prvo TO DOLOČA ALI ŽELIMO
            if (extended && result == null && items.Count > 0 && items[0].Date.Date > date)
                result = items[0] as StateDataItem;

            return result;
        }

        /// <summary>
        /// Only items whose State equals value count. The result is the latest such item on or
        /// before the date, with a later one in list order winning a same-day tie. With extended
        /// and no match, it is the earliest matching item after the date, with the first one
        /// winning a tie.
        /// </summary>
        public static StateDataItem ItemOnDate(uint value, DateTime date, DataItemMultiStorage storage, Type type, bool extended)
        {
            StateDataItem result = null;

            List<DataItem> items = storage.GetItems(type);

            //Po datumu
            foreach (StateDataItem i in items)
            {
                if (i.Date.Date <= date && i.State == value)
                    if (result == null || result.Date.Date <= i.Date.Date)
                        result = i;
            }



            //Če še nismo našli, vzamemo prvo TO DOLOČA ALI ŽELIMO
            if (extended && result == null)
            {
                //Po datumu
                foreach (StateDataItem i in items)
                {
                    if (i.Date.Date > date && i.State == value)
                        if (result == null || result.Date.Date > i.Date.Date)
                            result = i;
                }
            }

            return result;
        }
    }


}
