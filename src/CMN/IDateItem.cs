/*
 * Lets code read an item's date as a DateTime.
 */
using System;

namespace CMN
{
    public interface IDateItem
    {
        DateTime Date { get; }
    }
}
