/*
 * Turns iCalendar text from a local file or an HTTP feed into the lessons falling on today's local
 * date. Lines are unfolded, each VEVENT's properties are gathered into a dictionary, and each
 * event yields at most one lesson, either because it starts today or because a DAILY or WEEKLY
 * RRULE lands on today; results are sorted by start.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml;
using MelviVia.Windows.Models;

namespace MelviVia.Windows.Services;

public static class IcsCalendarClient
{
    public static async Task<IReadOnlyList<Lesson>> ReadTodayAsync(string path)
        => Parse(Unfold(await File.ReadAllLinesAsync(path)));

    public static async Task<IReadOnlyList<Lesson>> ReadTodayFromUrlAsync(Uri url)
    {
        using var client = new HttpClient();
        var builder = new UriBuilder(url);
        // A millisecond timestamp query parameter makes every request URL unique so that, together
        // with the no-cache headers, a cached copy of the feed is not returned.
        var refreshToken = $"melvivia_refresh={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        builder.Query = string.IsNullOrWhiteSpace(builder.Query)
            ? refreshToken
            : builder.Query.TrimStart('?') + "&" + refreshToken;
        using var request = new HttpRequestMessage(HttpMethod.Get, builder.Uri);
        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
            MaxAge = TimeSpan.Zero
        };
        request.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));
        using var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync();
        // CRLF is reduced to LF before splitting so no line keeps a trailing carriage return,
        // which would stop exact matches such as BEGIN:VEVENT.
        return Parse(Unfold(content.Replace("\r\n", "\n").Split('\n')));
    }

    private static IReadOnlyList<Lesson> Parse(IEnumerable<string> lines)
    {
        var lessons = new List<Lesson>();
        Dictionary<string, string>? item = null;
        foreach (var line in lines)
        {
            if (line == "BEGIN:VEVENT") item = new();
            else if (line == "END:VEVENT" && item is not null)
            {
                lessons.AddRange(ToTodayLessons(item, DateTimeOffset.Now.Date));
                item = null;
            }
            else if (item is not null)
            {
                var split = line.IndexOf(':');
                if (split < 1) continue;
                // Parameters after ';' are dropped, so DTSTART;TZID=X:V is stored as DTSTART with
                // value V; a repeated property overwrites the earlier value.
                var name = line[..split].Split(';')[0];
                item[name] = line[(split + 1)..];
            }
        }

        return lessons.OrderBy(x => x.StartTime).ToList();
    }

    /// <summary>
    /// Undoes line folding: a line starting with a space or tab is appended, minus that first
    /// character, to the line before it.
    /// </summary>
    private static IEnumerable<string> Unfold(IEnumerable<string> input)
    {
        string? previous = null;
        foreach (var line in input)
        {
            if (line.StartsWith(' ') || line.StartsWith('\t')) previous += line[1..];
            else { if (previous is not null) yield return previous; previous = line; }
        }
        if (previous is not null) yield return previous;
    }

    private static IReadOnlyList<Lesson> ToTodayLessons(IReadOnlyDictionary<string, string> item, DateTimeOffset today)
    {
        if (item.TryGetValue("STATUS", out var status) && status.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase)) return [];
        // An event needs a SUMMARY and a DTSTART that parses; its end comes from DTEND, then a
        // positive DURATION, then a one-hour default.
        if (!item.TryGetValue("SUMMARY", out var summary) || !item.TryGetValue("DTSTART", out var rawStart) || !TryParse(rawStart, out var start)) return [];
        if (IsExcludedToday(item, today)) return [];
        var end = item.TryGetValue("DTEND", out var rawEnd) && TryParse(rawEnd, out var parsedEnd)
            ? parsedEnd
            : item.TryGetValue("DURATION", out var rawDuration) && TryParseDuration(rawDuration, out var duration)
                ? start.Add(duration)
                : start.AddHours(1);
        end = TeachingEndTime(start, end);
        var location = item.TryGetValue("LOCATION", out var raw) && !string.IsNullOrWhiteSpace(raw) ? raw : "Imported calendar";
        // An event starting today is returned directly; only events starting on other days consult
        // the RRULE.
        if (start.Date == today) return [new Lesson(summary, start, end, location)];

        if (!item.TryGetValue("RRULE", out var rule) || !OccursToday(rule, start, today)) return [];
        // The occurrence keeps the first instance's time of day, offset and trimmed length, e.g. a
        // 09:00 one-hour event becomes 09:00-09:50 today.
        var occurrenceStart = new DateTimeOffset(today.Date.Add(start.TimeOfDay), start.Offset);
        return [new Lesson(summary, occurrenceStart, occurrenceStart.Add(end - start), location)];
    }

    private static bool IsExcludedToday(IReadOnlyDictionary<string, string> item, DateTimeOffset today)
    {
        if (!item.TryGetValue("EXDATE", out var raw)) return false;
        // EXDATE values are matched on date alone, so any excluded time on today's date removes
        // the event.
        return raw.Split(',').Any(value => TryParse(value, out var date) && date.Date == today.Date);
    }

    private static bool OccursToday(string rule, DateTimeOffset start, DateTimeOffset today)
    {
        if (today < start.Date) return false;
        // Only FREQ, UNTIL, INTERVAL and BYDAY are read from the rule; other parts such as COUNT
        // have no effect.
        var values = rule.Split(';').Select(x => x.Split('=', 2)).Where(x => x.Length == 2)
            .ToDictionary(x => x[0], x => x[1], StringComparer.OrdinalIgnoreCase);
        if (!values.TryGetValue("FREQ", out var frequency)) return false;
        if (values.TryGetValue("UNTIL", out var until) && TryParse(until, out var limit) && today > limit.Date) return false;
        var interval = values.TryGetValue("INTERVAL", out var raw) && int.TryParse(raw, out var every) ? Math.Max(1, every) : 1;
        var days = (today.Date - start.Date).Days;
        if (frequency.Equals("DAILY", StringComparison.OrdinalIgnoreCase)) return days % interval == 0;
        if (!frequency.Equals("WEEKLY", StringComparison.OrdinalIgnoreCase) || days < 0) return false;
        // Weeks are counted between the Sundays starting each week: with INTERVAL=2 from a
        // Wednesday, the Monday 12 days later is two weeks on and passes.
        var startWeek = start.Date.AddDays(-(int)start.DayOfWeek);
        var todayWeek = today.Date.AddDays(-(int)today.DayOfWeek);
        if ((todayWeek - startWeek).Days / 7 % interval != 0) return false;
        var byDay = values.TryGetValue("BYDAY", out var names) ? names.Split(',') : [DayCode(start.DayOfWeek)];
        // Without BYDAY the start's weekday is used; EndsWith lets entries like 2TU match any
        // Tuesday that passes the week check.
        return byDay.Any(x => x.EndsWith(DayCode(today.DayOfWeek), StringComparison.OrdinalIgnoreCase));
    }

    private static string DayCode(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "MO", DayOfWeek.Tuesday => "TU", DayOfWeek.Wednesday => "WE", DayOfWeek.Thursday => "TH",
        DayOfWeek.Friday => "FR", DayOfWeek.Saturday => "SA", _ => "SU"
    };

    private static bool TryParse(string value, out DateTimeOffset date)
    {
        // A trailing Z marks UTC, which is converted to local time; other values, including
        // date-only ones at midnight, are taken as local.
        var utc = value.EndsWith('Z');
        var style = utc ? DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal : DateTimeStyles.AssumeLocal;
        if (!DateTimeOffset.TryParseExact(value, ["yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmss", "yyyyMMdd"], CultureInfo.InvariantCulture, style, out date)) return false;
        if (utc) date = date.ToLocalTime();
        return true;
    }

    private static bool TryParseDuration(string value, out TimeSpan duration)
    {
        // XmlConvert reads ISO 8601 durations like PT45M; zero, negative or unreadable values
        // return false so the caller falls back to one hour.
        try { duration = XmlConvert.ToTimeSpan(value); return duration > TimeSpan.Zero; }
        catch { duration = default; return false; }
    }

    private static DateTimeOffset TeachingEndTime(DateTimeOffset start, DateTimeOffset calendarEnd)
    {
        // Lengths within 0.1 minute of 30 or 60 are cut to 25 or 50 minutes; any other length is
        // kept as given.
        var minutes = (calendarEnd - start).TotalMinutes;
        if (Math.Abs(minutes - 30) < 0.1) return start.AddMinutes(25);
        if (Math.Abs(minutes - 60) < 0.1) return start.AddMinutes(50);
        return calendarEnd;
    }
}
