/*
 * Tests IcsCalendarClient reading today's lessons from a file and from a URL. They also check the
 * action text that LessonWorkflowEngine.ActionFor gives around a lesson and how LicensingService
 * behaves with no key or no configured verification. Today gives local times on the current day.
 * Day gives yyyyMMdd dates offset by whole days, in the form ICS DTSTART values use.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MelviVia.Windows.Models;
using MelviVia.Windows.Services;

namespace MelviVia.Windows.Tests;

public class ServiceTests
{
    private static DateTimeOffset Today(int hour, int minute, int second = 0) => DateTime.Today.Add(new TimeSpan(hour, minute, second));
    private static string Day(int offset) => DateTime.Today.AddDays(offset).ToString("yyyyMMdd");

    [Fact]
    public async Task ReadTodayAsync_ReadsTodaysLessonsFromFile()
    {
        var path = Path.GetTempFileName();
        // The feed covers these cases: a folded SUMMARY line whose continuation joins Be and n
        // into Ben; a weekly rule starting two weeks back that lands today; a cancelled event; a
        // daily rule with today's occurrence excluded by EXDATE; and an event tomorrow.
        File.WriteAllText(path, $"""
            BEGIN:VCALENDAR
            BEGIN:VEVENT
            SUMMARY:Ana
            LOCATION:Zoom
            DTSTART:{Day(0)}T100000
            DTEND:{Day(0)}T103000
            END:VEVENT
            BEGIN:VEVENT
            SUMMARY:Be
             n
            DTSTART:{Day(-14)}T090000
            DTEND:{Day(-14)}T100000
            RRULE:FREQ=WEEKLY
            END:VEVENT
            BEGIN:VEVENT
            SUMMARY:Cancelled
            STATUS:CANCELLED
            DTSTART:{Day(0)}T110000
            END:VEVENT
            BEGIN:VEVENT
            SUMMARY:Excluded
            DTSTART:{Day(-7)}T120000
            RRULE:FREQ=DAILY
            EXDATE:{Day(0)}T120000
            END:VEVENT
            BEGIN:VEVENT
            SUMMARY:Tomorrow
            DTSTART:{Day(1)}T080000
            END:VEVENT
            END:VCALENDAR
            """);
        try
        {
            // Only Ben and Ana remain, ordered by start. Ben has no LOCATION and falls back to
            // Imported calendar. The expected ends differ from the DTEND values, so this also pins
            // how ends are derived.
            Assert.Equal(
                [new Lesson("Ben", Today(9, 0), Today(9, 50), "Imported calendar"), new Lesson("Ana", Today(10, 0), Today(10, 25), "Zoom")],
                await IcsCalendarClient.ReadTodayAsync(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task ReadTodayFromUrlAsync_ReadsFeedWithRefreshToken()
    {
        // Binding port zero lets the system pick a free port, which is released so HttpListener
        // can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The server answers a single request and hands back the query string it received.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            // The body is a bare VEVENT with DURATION in place of DTEND, so 10:00 plus PT45M gives
            // a 10:45 end.
            var body = Encoding.UTF8.GetBytes($"BEGIN:VEVENT\r\nSUMMARY:Ana\r\nDTSTART:{Day(0)}T100000\r\nDURATION:PT45M\r\nEND:VEVENT\r\n");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            return context.Request.Url!.Query;
        });

        var lessons = await IcsCalendarClient.ReadTodayFromUrlAsync(new Uri($"http://127.0.0.1:{port}/feed.ics?user=1"));

        Assert.Equal([new Lesson("Ana", Today(10, 0), Today(10, 45), "Imported calendar")], lessons);
        // The refresh parameter is appended after the existing query with an ampersand, keeping
        // user=1.
        Assert.StartsWith("?user=1&melvivia_refresh=", await served);
    }

    [Fact]
    public void ActionFor_PicksMessageByWindowOfNextLesson()
    {
        Lesson[] lessons = [new("Ana", Today(10, 0), Today(10, 30), "Zoom")];
        // The message is checked at 4 min 30 s, 4 min, 1 min, 30 s and 20 s before the 10:00
        // start, 1 min before the 10:30 end, and at the end itself.
        Assert.Equal("Next: Ana in 5 minutes.", LessonWorkflowEngine.ActionFor(lessons, Today(9, 55, 30)));
        Assert.Equal("Prepare for Ana.", LessonWorkflowEngine.ActionFor(lessons, Today(9, 56)));
        Assert.Equal("Ana starts in one minute.", LessonWorkflowEngine.ActionFor(lessons, Today(9, 59)));
        Assert.Equal("Join Ana now.", LessonWorkflowEngine.ActionFor(lessons, Today(9, 59, 30)));
        Assert.Equal("START NOW - Ana starts in seconds.", LessonWorkflowEngine.ActionFor(lessons, Today(9, 59, 40)));
        Assert.Equal("Finish up with Ana.", LessonWorkflowEngine.ActionFor(lessons, Today(10, 29)));
        // At exactly 10:30 the only lesson no longer counts as upcoming.
        Assert.Equal("No more lessons scheduled today.", LessonWorkflowEngine.ActionFor(lessons, Today(10, 30)));
    }

    [Fact]
    public async Task Licence_StaysPreparedWithoutKeyOrConfiguredVerification()
    {
        var licensing = new LicensingService();
        // A key of only whitespace counts as missing.
        var empty = await licensing.ActivateAsync(" ");
        Assert.Equal((LicenceStatus.Invalid, "Enter your licence key"), (empty.Status, empty.Heading));
        var keyed = await licensing.ActivateAsync("MV-1234");
        // With no configured verification, a real key stays prepared and not activated, and launch
        // verification reports the same status.
        Assert.Equal(LicenceStatus.ActivationPrepared, keyed.Status);
        Assert.False(keyed.IsActivated);
        Assert.Equal(LicenceStatus.ActivationPrepared, (await licensing.VerifyOnLaunchAsync()).Status);
    }
}
