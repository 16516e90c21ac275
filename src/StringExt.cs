/// <summary>
/// Extension method for string type that truncates a value to a specific size
/// </summary>
public static class StringExt
{
    /// <summary>
    /// Returns null or empty input unchanged; otherwise keeps at most maxLength leading characters.
    /// </summary>
    public static string Truncate(this string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return value.Length <= maxLength ? value : value.Substring(0, maxLength);
    }
}
