/*
 * Drives MainViewModel through its commands and GetDueAlerts. The tests check lesson ordering,
 * status messages, Outlook import failure, reminder stages and the two schedule views.
 */
namespace MelviVia.Windows.Tests;

public class MainViewModelTests
{
    /// <summary>
    /// A local DateTime converts to a DateTimeOffset with the machine's offset, so these times
    /// match the model's local clock.
    /// </summary>
    private static DateTimeOffset Today(int hour, int minute, int second = 0) => DateTime.Today.Add(new TimeSpan(hour, minute, second));

    private static MainViewModel Planned(params (string Name, string Start, int Minutes)[] lessons)
    {
        var model = new MainViewModel();
        // All Today is chosen first so every added lesson stays in Lessons; Compact drops rows, as
        // the last test shows.
        model.SelectScheduleViewCommand.Execute("All Today");
        foreach (var (name, start, minutes) in lessons)
        {
            // Name, start text and minutes are set as a user would, then the add command reads
            // them.
            model.LessonName = name; model.StartTime = start; model.DurationMinutes = minutes;
            model.AddLessonCommand.Execute(null);
        }
        return model;
    }

    [Fact]
    public void AddLesson_AddsSortedRowOrAsksForNameAndTime()
    {
        // Ben is added first at 11:00 and Ana second at 9:00, so Ana leading proves sorting by
        // start; Ben's name also comes back trimmed.
        var model = Planned((" Ben ", "11:00", 30), ("Ana", "9:00", 30));
        Assert.Equal(["Ana", "Ben"], model.Lessons.Select(x => x.StudentName));
        Assert.Equal(Today(9, 0), model.Lessons[0].StartTime);
        Assert.Equal("2 lesson(s) planned today.", model.ConnectionStatus);
        // A successful add clears the name box for the next entry.
        Assert.Equal("", model.LessonName);

        // An empty name gives a prompt and adds no row.
        var empty = Planned(("", "10:00", 30));
        Assert.Equal("Enter a lesson name and choose a start time.", empty.ConnectionStatus);
        Assert.Empty(empty.Lessons);
    }

    [Fact]
    public void LoadCalendarLink_RefusesLinkThatIsNotHttps()
    {
        // Only HTTPS links pass; this http link is refused.
        var model = new MainViewModel { CalendarLink = "http://calendar.example/today.ics" };
        model.LoadCalendarLinkCommand.Execute(null);
        Assert.Equal("Paste a valid HTTPS calendar link.", model.ConnectionStatus);
    }

    [Fact]
    public async Task ImportOutlook_WithoutClassicOutlookKeepsPlannedLessons()
    {
        var model = Planned(("Ana", "10:00", 30));
        var failed = new TaskCompletionSource();
        // The import finishes asynchronously, so the test waits up to ten seconds for
        // NextActionText to change as its sign that the failure was reported.
        model.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.NextActionText)) failed.TrySetResult(); };
        model.ImportOutlookCommand.Execute(null);
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("Outlook import failed.", "Classic Outlook is not installed."), (model.ConnectionStatus, model.NextActionText));
        // A failed import leaves the planned lesson untouched.
        Assert.Equal("Ana", Assert.Single(model.Lessons).StudentName);
    }

    [Fact]
    public void GetDueAlerts_RaisesEachStageOnceAndDropsMissedOnes()
    {
        var model = Planned(("Ana", "10:00", 30), ("Ben", "10:30", 30));
        string[] Titles(DateTimeOffset now) => model.GetDueAlerts(now).Select(x => x.Title).ToArray();

        // Ana starts at 10:00, so the 9:56 stage fires once; ten seconds later nothing repeats.
        Assert.Equal(["FINISH LESSON NOW"], Titles(Today(9, 56)));
        Assert.Empty(Titles(Today(9, 56, 10)));
        Assert.Equal(["1 MIN BEFORE NEXT LESSON"], Titles(Today(9, 59)));
        // At 9:59:30 the join alert carries Countdown, which gives 30 seconds to the 10:00 start.
        var join = Assert.Single(model.GetDueAlerts(Today(9, 59, 30)));
        Assert.True(join.Countdown);
        // At 9:59:40 the urgent start alert names Ana.
        var start = Assert.Single(model.GetDueAlerts(Today(9, 59, 40)));
        Assert.Equal(("START LESSON NOW", "Ana", true), (start.Title, start.LessonName, start.Urgent));

        // Ben's 10:26 prepare alert is missed by more than 20 seconds and dropped.
        var alerts = model.GetDueAlerts(Today(10, 29));
        // At 10:29, Ana's finish-up stage names Ben as next and Ben's one-minute stage follows it,
        // in that order.
        Assert.Equal(["START FINISHING UP", "1 MIN BEFORE NEXT LESSON"], alerts.Select(x => x.Title));
        Assert.Equal(("NEXT LESSON IS Ben", true), (alerts[0].LessonName, alerts[0].FinishUp));
        // Ben's finish-up alert comes out when his lesson nears its 11:00 end.
        Assert.Equal("Ben", model.GetDueAlerts(Today(10, 59, 30)).Single(x => x.FinishUp).LessonName);
    }

    [Fact]
    public void Schedule_CompactShowsLastRunningAndNextWhileAllTodayShowsEveryRow()
    {
        var model = Planned(("Ana", "08:00", 30), ("Ben", "09:00", 30), ("Cleo", "10:00", 30), ("Dan", "11:00", 30));
        // GetDueAlerts also refreshes each row's state. At 9:10, Ana (ended 8:30) is completed,
        // Ben runs until 9:30, and Cleo is next at 10:00, 50 minutes away.
        model.GetDueAlerts(Today(9, 10));
        Assert.Equal(
            [("Ana", "Completed", "Completed", ""), ("Ben", "Busy", "Busy until 09:30", "BUSY"), ("Cleo", "Next", "Starts in 50 min", "NEXT"), ("Dan", "Later", "Starts 11:00", "")],
            model.Lessons.Select(x => (x.StudentName, x.State, x.Detail, x.Badge)));
        // Lessons added by hand carry the Manual lesson platform.
        Assert.Equal("Manual lesson", model.Lessons[0].Platform);

        model.SelectScheduleViewCommand.Execute("Compact");
        // Alerts are fetched again after the view change so the rows are rebuilt for Compact.
        model.GetDueAlerts(Today(9, 10));
        Assert.Equal("Compact", model.ScheduleView);
        // Compact keeps the completed, running and next lessons and drops Dan.
        Assert.Equal(["Ana", "Ben", "Cleo"], model.Lessons.Select(x => x.StudentName));
    }
}
