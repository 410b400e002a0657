/*
 * Stores date items in a flat list and also groups those that have a start date by the calendar
 * day they start. Range queries scan the flat list, and "active" queries walk the start days in
 * order. DateItemTypedStorage keeps one such store per runtime type of item and routes adds,
 * removes and queries by that type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class DateItemStorage
{
	/// <summary>
	/// Keyed by StartDate.Date, so items that start at different times on the same day share one
	/// list. A day's list stays in the dictionary even after it becomes empty.
	/// </summary>
	SortedDictionary<DateTime, List<IDateItem>> changableItems_ = new SortedDictionary<DateTime,List<IDateItem>>();
	List<IDateItem> allItems_ = new List<IDateItem>();

	public void Add(IDateItem t)
	{
		if (t.StartDate != null)
		{
			if (!changableItems_.ContainsKey(t.StartDate.Date))
				changableItems_[t.StartDate.Date] = new List<IDateItem>();
			changableItems_[t.StartDate.Date].Add(t);
		}
		allItems_.Add(t);
	}

	public void Remove(IDateItem t)
	{
		if (t.StartDate != null && changableItems_.ContainsKey(t.StartDate.Date))
			changableItems_[t.StartDate.Date].Remove(t);
		allItems_.Remove(t);
	}

	public List<IDateItem> Items
	{
		get
		{
			// Returns a copy, so callers can change the list without affecting the store.
			List<IDateItem> items = new List<IDateItem>();
			items.AddRange(allItems_);
			return items;
		}
	}


	public List<IDateItem> AllItemsOnDate(DTime from, DTime to)
	{
		List<IDateItem> itemsOnDate = new List<IDateItem>();
		foreach (IDateItem item in allItems_)
		{
			// An item counts if its start–end span intersects the from–to range, as decided by
			// DTime.HasIntersection.
			if (DTime.HasIntersection(from, to, item.StartDate, item.EndDate))
				itemsOnDate.Add(item);
		}
		return itemsOnDate;
	}
	public List<IDateItem> AllItemsOnDate(DTime date)
	{
		return AllItemsOnDate(date, date);
	}

	public List<IDateItem> AllItemsOnDate(DateTime date)
	{
		return AllItemsOnDate(new DTime(date));
	}
	public List<IDateItem> AllItemsOnDate(DateTime from, DateTime to)
	{
		return AllItemsOnDate(new DTime(from), new DTime(to));
	}

	public List<IDateItem> ActiveOnDate(DateTime date)
	{
		List<IDateItem> itemsOnDate = new List<IDateItem>();
		// Only items that have a start date are checked here. AllItemsOnDate also looks at items
		// without one.
		List<DateTime> sdates = changableItems_.Keys.ToList();
		sdates.Sort();
		foreach (DateTime d in sdates)
		{
			foreach (IDateItem item in changableItems_[d])
			{
				if (DTime.HasIntersection(date, date, item.StartDate, item.EndDate))
					itemsOnDate.Add(item);
			}
		}
		return itemsOnDate;
	}


	public List<IDateItem> ActiveAfterDate(DateTime date)
	{
		List<IDateItem> itemsOnDate = new List<IDateItem>();
		List<DateTime> sdates = changableItems_.Keys.ToList();
		sdates.Sort();
		foreach (DateTime d in sdates)
		{
			// Uses the first start day strictly after date that still has items, and returns those
			// items active on that day. For example, with items starting on the 3rd and the 7th
			// and a date of the 3rd, only the 7th's items can be returned.
			if (d > date && changableItems_[d].Count > 0)
			{
				foreach (IDateItem item in changableItems_[d])
				{
					if (DTime.HasIntersection(d, d, item.StartDate, item.EndDate))
						itemsOnDate.Add(item);
				}
				break;
			}
		}
		return itemsOnDate;
	}


}



public class DateItemTypedStorage : Dictionary<Type, DateItemStorage>
{
	public List<IDateItem> ActiveOnDate(DateTime date, Type itemType)
	{
		if (itemType != null && this.ContainsKey(itemType))
			return this[itemType].ActiveOnDate(date);
		return new List<IDateItem>();
	}

	public List<IDateItem> ActiveAfterDate(DateTime date, Type itemType)
	{
		if (itemType != null && this.ContainsKey(itemType))
			return this[itemType].ActiveAfterDate(date);
		return new List<IDateItem>();
	}


	public  List<IDateItem> GetItems(Type itemType)
	{
		// An unknown or null type falls through to a new empty store, so the result is an empty
		// list.
		DateItemStorage d = new DateItemStorage();
		if (itemType != null && this.ContainsKey(itemType))
			d = this[itemType];

		return d.Items;
	}

	public List<IDateItem> GetItems(Type[] itemTypes)
	{
		List<IDateItem> items = new List<IDateItem>();
		foreach (Type itemType in itemTypes)
			items.AddRange(GetItems(itemType));
		return items;
	}

	public void AddItem(IDateItem item)
	{
		if (item != null)
		{
			// Items are grouped by their exact runtime type, so an instance of a subclass goes
			// into its own store and is not returned by a query for its base type.
			Type itemType = item.GetType();
			if (!this.ContainsKey(itemType))
				this[itemType] = new DateItemStorage();
			this[itemType].Add(item);
		}
	}
	public void RemoveItem(IDateItem item)
	{
		if (item != null)
		{
			Type itemType = item.GetType();
			if (ContainsKey(itemType))
				this[itemType].Remove(item);
		}
	}
}
