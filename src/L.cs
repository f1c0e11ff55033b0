/*
 * Looks up localized strings, falling back to English and then to the key itself, and formats them
 * with the current culture.
 */
using System.Globalization;
using System.Resources;

namespace Undelete4Free;

internal static class L
{
    private static readonly ResourceManager R = new("Undelete4Free.Resources.Strings", typeof(L).Assembly);
    /// <summary>
    /// A missing key returns the key text rather than null.
    /// </summary>
    public static string T(string key) =>
        R.GetString(key, CultureInfo.CurrentUICulture) ?? R.GetString(key, CultureInfo.GetCultureInfo("en")) ?? key;
    public static string F(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);
    public static string LanguageName => CultureInfo.CurrentUICulture.NativeName;
}
