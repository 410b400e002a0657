/*
 * Adds up elapsed wall-clock time per string key in static dictionaries shared by the whole
 * program. Start, or the constructor, records a start time, and Stop adds the time since then to
 * the key's total. Report lists the totals from shortest to longest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Класс, который позволяет выполнять замер времени выполнения отдельных кусков программы
/// Позволяет выполнить распечатку всей статистики времени выполнения.
/// </summary>
public class TimeProfile
{
  static Dictionary<string, TimeSpan> times_ = new Dictionary<string, TimeSpan>();
	static Dictionary<string, DateTime> starts_ = new Dictionary<string, DateTime>();
	readonly string key_;

	public TimeProfile(string key)
	{
		// Constructing restarts timing for the key; the instance keeps only the key, so that Stop
		// can be called on it.
		starts_[key] = DateTime.Now;
		key_ = key;
	}

	public void Stop()
	{
		Stop(key_);
	}

	public static void ClearAll()
	{
		starts_.Clear();
		times_.Clear();
	}
	public static void Clear(string key)
	{
		starts_.Remove(key);
		times_.Remove(key);
	}

	public static void Start(string key)
	{
		starts_[key] = DateTime.Now;
	}

	public static void Stop(string key)
	{
		if (!times_.ContainsKey(key))
		{
			times_[key] = new TimeSpan();
		}

		// Stop for a key that was never started throws KeyNotFoundException. Repeated Stops each
		// add the time since the same start, because the start is not reset.
		times_[key] += DateTime.Now - starts_[key];
	}

	public static void Report(string path)
	{
		// Keys with equal totals share one line: the total in milliseconds, then the keys joined
		// by newlines. The file is appended to, not replaced.
		SortedDictionary<TimeSpan, List<string>> revdict = new SortedDictionary<TimeSpan, List<string>>();
		foreach (string k in times_.Keys)
		{
			if (!revdict.ContainsKey(times_[k]))
				revdict[times_[k]] = new List<string>();
			revdict[times_[k]].Add(k);
		}
		FileInfo f = new FileInfo(path);
		Directory.CreateDirectory(f.DirectoryName);
		foreach (TimeSpan ts in revdict.Keys)
		{
			File.AppendAllText(path, ts.TotalMilliseconds.ToString() + "----------" + String.Join("\n", revdict[ts].ToArray()) + "\r\n");
		}
	}


	public static void Report()
	{
		SortedDictionary<TimeSpan, List<string>> revdict = new SortedDictionary<TimeSpan, List<string>>();
		foreach (string k in times_.Keys)
		{
			if (!revdict.ContainsKey(times_[k]))
				revdict[times_[k]] = new List<string>();
			revdict[times_[k]].Add(k);
		}
		foreach (TimeSpan ts in revdict.Keys)
		{
			Console.Write(ts.TotalMilliseconds.ToString() + "----------" + String.Join("\n", revdict[ts].ToArray()) + "\r\n");
		}
	}

}
