namespace ArkMemoryFinder;

/// <summary>
/// net48 lacks string.Replace with a StringComparison, which DinoAdvisor.ShortName calls, and
/// Polyfill does not supply it.
/// </summary>
internal static class StringExtensions
{
    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
    {
        var result = new System.Text.StringBuilder();
        var start = 0;
        int index;
        while ((index = value.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return result.Append(value, start, value.Length - start).ToString();
    }
}
