using System;
using System.Globalization;

/// <summary>
/// Date and time read from the database; a NULL column is a null DTime.
/// </summary>
public class DTime
{
	DateTime value_;

	public DTime(DateTime value)
	{
		value_ = value;
	}

	public DateTime Value
	{
		get { return value_; }
	}

	public DateTime Date
	{
		get { return value_.Date; }
	}

	public static DTime Now
	{
		get { return new DTime(DateTime.Now); }
	}

	public static DTime Today
	{
		get { return new DTime(DateTime.Today); }
	}

	public static string Toyyyy_MM_ddHHmmSS(DTime d, string sep)
	{
		return string.Format(CultureInfo.InvariantCulture, "{0:yyyy}{1}{0:MM}{1}{0:dd} {0:HH}:{0:mm}:{0:ss}", d.Value, sep);
	}

	public static string ToMMddyyyy(DTime d, string sep)
	{
		return d == null ? "" : string.Format(CultureInfo.InvariantCulture, "{0:MM}{1}{0:dd}{1}{0:yyyy}", d.Value, sep);
	}

	public static string ToTimeUID(DTime d)
	{
		return d.Value.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Whether the days [from, to] and [start, end] meet; a null bound is open.
	/// </summary>
	public static bool HasIntersection(DTime from, DTime to, DTime start, DTime end)
	{
		return (from == null || end == null || from.Date <= end.Date) && (to == null || start == null || start.Date <= to.Date);
	}

	public static implicit operator DTime(DateTime value)
	{
		return new DTime(value);
	}

	public static explicit operator DateTime(DTime d)
	{
		return d.Value;
	}
}
