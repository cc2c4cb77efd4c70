/*
 * Reads today's appointments from the classic Outlook desktop calendar through COM late binding
 * and turns them into lessons. The whole read runs on a thread-pool task. Items with a blank
 * subject or a personal keyword are dropped, and the rest come back sorted by start time.
 */
using MelviVia.Windows.Models;

namespace MelviVia.Windows.Services;

public sealed class OutlookDesktopCalendarClient
{
    public Task<IReadOnlyList<Lesson>> ReadTodayAsync(
        CancellationToken cancellationToken = default)
        => Task.Run<IReadOnlyList<Lesson>>(() =>
        {
            var outlookType = Type.GetTypeFromProgID("Outlook.Application");

            dynamic? outlook = outlookType is not null
                ? Activator.CreateInstance(outlookType)
                : null;

            // No registered Outlook ProgID leaves this null, so the method fails before any COM
            // call.
            if (outlook == null)
            {
                throw new InvalidOperationException(
                    "Classic Outlook is not installed.");
            }

            dynamic ns = outlook.GetNamespace("MAPI");
            // Outlook's olFolderCalendar value, which selects the default calendar folder.
            const int calendarFolder = 9;

            dynamic calendar =
                ns.GetDefaultFolder(calendarFolder);

            dynamic items = calendar.Items;

            // Outlook expands recurring occurrences only when the items are sorted by start before
            // recurrences are included.
            items.Sort("[Start]");
            items.IncludeRecurrences = true;

            var today = DateTime.Today;

            // Keeps anything that overlaps today, so an event running from 23:00 yesterday to
            // 01:00 today is included.
            string filter =
$"[Start] < '{today.AddDays(1):g}' AND [End] > '{today:g}'";

            dynamic restricted =
                items.Restrict(filter);

            var lessons = new List<Lesson>();

            foreach (dynamic item in restricted)
            {
                string subject =
                    item.Subject?.Trim();

                if (string.IsNullOrWhiteSpace(subject) ||
                    IsPersonal(subject))
                {
                    continue;
                }

                string location =
                    item.Location?.Trim();

                // Outlook returns local DateTime values, so the casts take the local offset.
                lessons.Add(new Lesson(
                    subject,
                    (DateTimeOffset)(DateTime)item.Start,
                    (DateTimeOffset)(DateTime)item.End,
                    string.IsNullOrWhiteSpace(location)
                        ? "Windows Calendar"
                        : location
                ));
            }

            return lessons
                .OrderBy(x => x.StartTime)
                .ToList();

        }, cancellationToken);

    /// <summary>
    /// This is a case-insensitive substring test, so "Breakfast chat" is skipped because it
    /// contains "break".
    /// </summary>
    private static bool IsPersonal(string subject)
        => new[]
        {
            "doctor",
            "dentist",
            "gym",
            "lunch",
            "break",
            "travel",
            "personal",
            "reminder"
        }.Any(x => subject.Contains(
            x,
            StringComparison.OrdinalIgnoreCase));
}
