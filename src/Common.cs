/*
 * Shared integer codes and currency constants, plus event arguments carrying one string and one
 * integer.
 */
using System;

/// <summary>
/// Common
/// </summary>

public class Constants{
    public const int ORDER = 0;
    public const int QUOTE = 1;
    public const int TEMPLATE = 2;
    public const int HISTORY = 3;
    public const int WEBORDER = 4;
    public const int WEBQUOTE = 5;
    public const int QUICKORDER = 9;
    public const Byte USE_WEB_PRICE = 53;
    public const decimal ZEROCUR = 0M;
    /// <summary>
    /// Unlike ZEROCUR, this value is not zero, so the two never compare equal.
    /// </summary>
    public const decimal NOCHARGE = 0.0001M;


}
public class CustomEventArgs : EventArgs
	{
		public string txt;
		public int val;
		public CustomEventArgs(string s, int n)
		{
			txt = s;
			val = n;
		}
	}
