/*
 * Keeps one calendar link as plain text in a MelviVia folder under local application data. Save
 * overwrites the previous link, and Load reads it back.
 */
using System.IO;

namespace MelviVia.Windows.Services;

public static class CalendarLinkStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelviVia",
        "calendar-link.txt");

    public static void Save(string link)
    {
        // The folder is created first because writing the file fails when its directory is absent.
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, link);
    }

    /// <summary>
    /// Returns "" when no link is saved.
    /// </summary>
    public static string Load() => File.Exists(StorePath) ? File.ReadAllText(StorePath) : "";
}
