/*
 * Static helpers that pad strings, hash text, read a screen work area, and convert strings to
 * numbers and colors and back. All number conversions go through one shared NumberFormatInfo.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

public class CommonUtils
{
  /// <summary>
  /// A freshly constructed NumberFormatInfo is culture-invariant, so the decimal separator is '.'
  /// whatever the machine's locale.
  /// </summary>
  public static NumberFormatInfo nfi = new NumberFormatInfo();

  public static string CharSpaceLeft(string text, int needLength, char c)
  {
		if (text == null)
			text = "";
    if (text.Length < needLength)
    {
      // Pads on the left only, and longer text comes back unchanged: NumberZeroLeft(7, 3) gives
      // "007" and NumberZeroLeft(1234, 3) gives "1234".
      text = new string(c, needLength - text.Length) + text;
    }
    return text;
  }

  public static string NumberZeroLeft(int num, int needLength)
  {
    return CharSpaceLeft(num.ToString(), needLength, '0');
  }

  public static string Sha256Encode(string v)
  {
    System.Security.Cryptography.SHA256Managed crypt = new System.Security.Cryptography.SHA256Managed();
    Byte[] dd = crypt.ComputeHash(System.Text.Encoding.Unicode.GetBytes(v));
    v = System.Text.Encoding.Unicode.GetString(dd);
    return v;
  }

  public static Rectangle Screen
  {
    get 
    {
      // Gives the working area of whichever screen contains the point (100, 100).
      return System.Windows.Forms.Screen.GetWorkingArea(new Point(100, 100));
    }
  }

	public static double ToDouble(string s)
	{
		if (s == null || s.Length == 0)
			return 0;
		// Both '.' and ',' are turned into the separator, so "3,5" and "3.5" both parse to 3.5.
		s = s.Replace(".", nfi.NumberDecimalSeparator);
		s = s.Replace(",", nfi.NumberDecimalSeparator);
		return Convert.ToDouble(s, nfi);
	}
	public static float ToSingle(string s)
	{
		s = s.Replace(".", nfi.NumberDecimalSeparator);
		s = s.Replace(",", nfi.NumberDecimalSeparator);
		return Convert.ToSingle(s, nfi);
	}

	public static string FromDouble(double v)
	{
		return Convert.ToString(v, nfi);
	}

	public static Color ColorFromString(string color)
	{
		// A leading '#' means an HTML hex color, and anything else is looked up as a known color
		// name.
		if (color.StartsWith("#"))
			return System.Drawing.ColorTranslator.FromHtml(color);
		return Color.FromName(color);
	}
}
