/*
 * Holds time-variable items ordered by the date from which each applies, one item per date, and
 * answers which item applies on a date or over an interval. DateItemTypedStorage keeps one such
 * storage per exact runtime type, created on the first Add of that type. Lookups for an unknown
 * type return null or an empty array without creating a storage.
 */
using System;
using Profile;
using System.Collections.Generic;
using System.Linq;

namespace CMN
{
    /// <summary>
    /// Storage of parameters that defines by date (because of they are time-variable)
    /// </summary>
    public class DateItemStorage
    {
        /// <summary>
        /// Keyed by each item's Date and kept in ascending order. ActiveOnDate and ActiveOnInterval
        /// rely on this order to stop early.
        /// </summary>
        SortedList<DateTime, IDateItem> items_ = new SortedList<DateTime, IDateItem>();
        /// <summary>
        /// direct access to dictionary of time-variable items
        /// </summary>
        public SortedList<DateTime, IDateItem> All
        {
            get { return items_; }
        }
        /// <summary>
        /// adds new element into dictionary (item may contain data about its time-demention)
        /// </summary>
        /// <param name="t"></param>
        public void Add(IDateItem t)
        {
            // SortedList.Add throws ArgumentException when an item with the same date is already
            // stored.
            items_.Add(t.Date, t);
        }

        /// <summary>
        /// removes element from dictionary (item may contain data about its time-demention)
        /// </summary>
        /// <param name="t"></param>
        public void Remove(IDateItem t)
        {
            // Removes by date alone, so whichever item holds t's date is removed, even if it is
            // not t.
            if (items_.ContainsKey(t.Date))
            {
                items_.Remove(t.Date);
            }
        }

        /// <summary>
        /// returns list of values of all items
        /// </summary>
        public IDateItem[] Items
        {
            get
            {
                return items_.Values.ToArray();
            }
        }
        /// <summary>
        /// returns list of items which are working in interval [from, to(
        /// </summary>
        /// <param name="from">time of begin</param>
        /// <param name="to">time of end</param>
        public IDateItem[] ActiveOnInterval(DateTime from, DateTime to)
        {
            // Walks dates in ascending order. Items dated on or before from replace one another in
            // the single slot, so only the latest of them survives, and items after from up to and
            // including to are appended. With dates on days 1, 10, 20 and 30, from = 15 and to =
            // 20 give the day-10 and day-20 items.
            List<IDateItem> items = new List<IDateItem>();
            foreach (DateTime dt in items_.Keys)
            {
                if (dt > to) break;
                if (dt <= from && items.Count == 1)
                {
                    items[0] = items_[dt];
                }
                else
                {
                    items.Add(items_[dt]);
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// returns item which is active on date
        /// </summary>
        /// <param name="dt">time to find active item</param>
        /// <returns>active item</returns>
        public IDateItem ActiveOnDate(DateTime dt)
        {
            // Keeps the last item dated on or before dt. With dates on days 1, 10 and 20, day 15
            // gives the day-10 item and day 0 gives null.
            IDateItem item = null;
            foreach (DateTime d in items_.Keys)
            {
                if (d > dt)
                    break;
                item = items_[d];
            }
            return item;
        }
        public IDateItem Last()
        {
            IDateItem ret = null;
            if (items_.Count > 0)
            {
                // The last entry in date order is the one with the latest date.
                ret = items_.Last().Value;
            }
            return ret;
        }
    }

    /// <summary>
    /// storage of time-variable items, separated by type
    /// </summary>
    public class DateItemTypedStorage : Dictionary<Type, DateItemStorage>
    {
        /// <summary>
        /// returns items of the storage that matches ItemType
        /// </summary>
        /// <param name="itemType">type of requested items</param>
        /// <returns>requested items</returns>
        public IDateItem[] Items(Type itemType)
        {
            if (itemType != null && ContainsKey(itemType))
            {
                return this[itemType].Items;
            }
            // An unknown or null type gives an empty array here, whereas ActiveOnInterval, Last
            // and ActiveOnDate give null in the same case.
            return new IDateItem[0];
        }

        public IDateItem Last(Type itemType)
        {
            if (itemType != null && ContainsKey(itemType))
            {
                return this[itemType].Last();
            }
            return null;
        }

        /// <summary>
        /// returns list of items which are working in interval [from, to(
        /// </summary>
        /// <param name="from">time of begin</param>
        /// <param name="to">time of end</param>
        public IDateItem[] ActiveOnInterval(DateTime from, DateTime to, Type itemType)
        {
            if (itemType != null && ContainsKey(itemType))
            {
                return this[itemType].ActiveOnInterval(from, to);
            }
            return null;
        }

        /// <summary>
        /// returns item which is active on date
        /// </summary>
        /// <param name="date">time to find active item</param>
        /// <returns>active item</returns>
        public IDateItem ActiveOnDate(DateTime date, Type itemType)
        {
            if (itemType != null && ContainsKey(itemType))
            {
                return this[itemType].ActiveOnDate(date);
            }
            return null;
        }

        /// <summary>
        /// adds item into appropriate storage depend to item type
        /// </summary>
        /// <param name="item">added item</param>
        public void Add(IDateItem item)
        {
            if (item != null)
            {
                Type t = item.GetType();
                if (!ContainsKey(t))
                {
                    // Storage is keyed by the item's exact runtime type, so lookups must pass that
                    // same type and not a base type.
                    this[t] = new DateItemStorage();
                }
                this[t].Add(item);
            }
        }

        /// <summary>
        /// removes item from appropriate storage depend to item type
        /// </summary>
        /// <param name="item">removed item</param>
        public void Remove(IDateItem item)
        {
            if (item != null)
            {
                Type t = item.GetType();
                // Unlike Add, this creates no storage for a type never added.
                if (ContainsKey(t))
                {
                    this[t].Remove(item);
                }
            }
        }
    }
}
