/*
 * Turns a URL or path fragment into a file name Windows accepts. It keeps the last path segment,
 * unescapes it, replaces forbidden characters, trims trailing dots and spaces, prefixes reserved
 * device names with an underscore and caps the length at 180.
 */
using System.Text.RegularExpressions;

namespace Babe.Models;

public static class DownloadNames
{
    public static string Sanitize(string input)
    {
        string suggested = input.Replace('\\', '/').Split('/').LastOrDefault() ?? "";
        try { suggested = Uri.UnescapeDataString(suggested); } catch (UriFormatException) { }
        suggested = new(suggested.Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray());
        suggested = suggested.Trim().TrimEnd('.', ' ');
        if (suggested.Length == 0 || suggested is "." or "..") return "Download";
        // Only the text before the first dot is tested, so "con.txt" becomes "_con.txt".
        string stem = suggested.Split(".")[0].ToUpperInvariant();
        if (new[] { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" }.Contains(stem)
            || Regex.IsMatch(stem, @"^(COM|LPT)[1-9¹²³]$"))
        {
            suggested = "_" + suggested;
        }
        return suggested.Length > 180 ? suggested[..180].TrimEnd('.', ' ') : suggested;
    }
}
