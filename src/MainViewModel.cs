/*
 * Keeps today's lessons for the main window and projects them into the bound Lessons collection.
 * Lessons come from manual entry, an .ics file, OutlookDesktopCalendarClient or a saved HTTPS
 * calendar link. Every path ends in RefreshSchedule and updates the status texts. GetDueAlerts is
 * meant to be called with the current time, and returns only reminders that have just become due.
 * Property setters go through Set so bindings are notified, and each command wraps one private
 * method.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using MelviVia.Windows.Models;
using MelviVia.Windows.Services;

namespace MelviVia.Windows;

public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly List<Lesson> _scheduledLessons = [];
    /// <summary>
    /// Holds keys of alerts already returned, so each lesson stage fires once; it is not cleared by
    /// LoadLessons, so an identical reimported lesson does not alert again.
    /// </summary>
    private readonly HashSet<string> _shownAlerts = [];
    private string _lessonName;
    private string _startTime;
    private int _durationMinutes;
    private string _calendarLink;
    private string _connectionStatus;
    private string _nextActionText;
    private string _scheduleView;
    public ObservableCollection<LessonDisplayItem> Lessons { get; } = [];
    /// <summary>
    /// Forty-eight half-hour slots from midnight: i=0 gives 00:00, i=1 gives 00:30, i=47 gives
    /// 23:30.
    /// </summary>
    public IReadOnlyList<string> TimeOptions { get; } = Enumerable.Range(0, 48).Select(i => TimeOnly.MinValue.AddMinutes(i * 30).ToString("HH:mm")).ToList();
    public ICommand AddLessonCommand { get; }
    public ICommand ImportCalendarCommand { get; }
    public ICommand ImportOutlookCommand { get; }
    public ICommand LoadCalendarLinkCommand { get; }
    public ICommand RefreshCalendarLinkCommand { get; }
    public ICommand SelectScheduleViewCommand { get; }
    public string LessonName { get => _lessonName; set => Set(ref _lessonName, value); }
    public string StartTime { get => _startTime; set => Set(ref _startTime, value); }
    public int DurationMinutes { get => _durationMinutes; set => Set(ref _durationMinutes, value); }
    public string CalendarLink { get => _calendarLink; set => Set(ref _calendarLink, value); }
    public string ConnectionStatus { get => _connectionStatus; private set => Set(ref _connectionStatus, value); }
    public string NextActionText { get => _nextActionText; private set => Set(ref _nextActionText, value); }
    public string ScheduleView { get => _scheduleView; private set => Set(ref _scheduleView, value); }

    public MainViewModel()
    {
        _lessonName = "";
        // The default start is ten minutes ahead and not snapped to TimeOptions, e.g. 14:52 at
        // 14:42.
        _startTime = DateTime.Now.AddMinutes(10).ToString("HH:mm");
        _durationMinutes = 30;
        // The saved link is only loaded here; the fetch waits for RefreshSavedCalendarAsync or a
        // command.
        _calendarLink = CalendarLinkStore.Load();
        _connectionStatus = "Add today's lessons below.";
        _nextActionText = "MelviVia will guide you to prepare, join, and start on time.";
        _scheduleView = "Compact";
        AddLessonCommand = new RelayCommand(AddLesson);
        ImportCalendarCommand = new AsyncCommand(ImportCalendarAsync);
        ImportOutlookCommand = new AsyncCommand(ImportOutlookAsync);
        LoadCalendarLinkCommand = new AsyncCommand(LoadCalendarLinkAsync);
        RefreshCalendarLinkCommand = new AsyncCommand(RefreshCalendarLinkAsync);
        SelectScheduleViewCommand=new RelayCommand<string>(SelectScheduleView);
    }

    private void AddLesson()
    {
        // TryTime must succeed too, so a blank name or an unparseable time leaves the list
        // unchanged.
        if (string.IsNullOrWhiteSpace(LessonName) || !TryTime(StartTime, out var start)) { ConnectionStatus="Enter a lesson name and choose a start time."; return; }
        _scheduledLessons.Add(new Lesson(LessonName.Trim(), start, start.AddMinutes(DurationMinutes), "Manual lesson"));
        // Manual additions keep the list ordered by start, but imported lists are stored in the
        // order they arrive.
        _scheduledLessons.Sort((a,b)=>a.StartTime.CompareTo(b.StartTime));
        RefreshSchedule(); ConnectionStatus=$"{_scheduledLessons.Count} lesson(s) planned today.";
        NextActionText=LessonWorkflowEngine.ActionFor(_scheduledLessons, DateTimeOffset.Now); LessonName="";
    }

    private async Task ImportCalendarAsync()
    {
        var dialog=new Microsoft.Win32.OpenFileDialog{Title="Choose a calendar file",Filter="Calendar files (*.ics)|*.ics|All files (*.*)|*.*"};
        if(dialog.ShowDialog()!=true)return;
        try{LoadLessons(await IcsCalendarClient.ReadTodayAsync(dialog.FileName),"Imported");}
        catch(Exception exception){ConnectionStatus="Calendar import failed."; NextActionText=exception.Message;}
    }

    private async Task ImportOutlookAsync()
    {
        try{LoadLessons(await new OutlookDesktopCalendarClient().ReadTodayAsync(),"Imported from Outlook");}
        catch(Exception exception){ConnectionStatus="Outlook import failed."; NextActionText=exception.Message;}
    }

    private Task LoadCalendarLinkAsync() => LoadCalendarLinkAsync(false);
    /// <summary>
    /// An empty saved link is skipped silently, and automatic mode suppresses the validation and
    /// load error messages.
    /// </summary>
    public Task RefreshSavedCalendarAsync() => string.IsNullOrWhiteSpace(CalendarLink)?Task.CompletedTask:LoadCalendarLinkAsync(true);
    private Task RefreshCalendarLinkAsync() => LoadCalendarLinkAsync(false,"Google Calendar refreshed");

    private async Task LoadCalendarLinkAsync(bool automatic,string successMessage=null)
    {
        // Only absolute https links pass, so an http link or a bare path is rejected.
        if(!Uri.TryCreate(CalendarLink,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps)
        {if(!automatic)ConnectionStatus="Paste a valid HTTPS calendar link.";return;}
        try
        {
            var imported=await IcsCalendarClient.ReadTodayFromUrlAsync(uri);
            LoadLessons(imported,successMessage??(automatic?"Calendar refreshed automatically":"Loaded from calendar link"));
            // The link is saved only after a successful load, so a link that fails is not
            // persisted.
            CalendarLinkStore.Save(CalendarLink);
        }
        catch(Exception exception)
        {
            if(!automatic){ConnectionStatus="Calendar link could not be loaded.";NextActionText=exception.Message;}
        }
    }

    private void LoadLessons(IReadOnlyList<Lesson> imported,string source)
    {
        // Imports replace the whole list, so lessons that were added by hand are discarded.
        _scheduledLessons.Clear(); _scheduledLessons.AddRange(imported); RefreshSchedule();
        ConnectionStatus=$"{source}: {imported.Count} lesson(s) for today.";
        NextActionText=LessonWorkflowEngine.ActionFor(_scheduledLessons, DateTimeOffset.Now);
    }

    /// <summary>
    /// Each call also recomputes NextActionText and rebuilds the displayed schedule for the given
    /// time.
    /// </summary>
    public IReadOnlyList<ReminderAlert> GetDueAlerts(DateTimeOffset now)
    {
        var alerts = new List<ReminderAlert>();
        foreach (var lesson in _scheduledLessons)
        {
            AddAlert(lesson,"prepare",lesson.PreparationTime,"FINISH LESSON NOW","NEXT LESSON IS "+lesson.StudentName,"Four minutes until your next lesson begins.",false,false,false,now,alerts);
            AddAlert(lesson,"one-minute",lesson.OneMinuteTime,"1 MIN BEFORE NEXT LESSON",lesson.StudentName,"Get ready to join the lesson.",false,false,false,now,alerts);
            AddAlert(lesson,"join",lesson.JoinTime,"NEXT LESSON STARTS IN 30",lesson.StudentName,"Countdown to the START LESSON NOW reminder.",false,false,true,now,alerts);
            AddAlert(lesson,"start",lesson.StartNowTime,"START LESSON NOW",lesson.StudentName,"Lesson begins in 20 seconds.",true,false,false,now,alerts);
            // The finish alert names the earliest lesson starting at or after this one ends;
            // without such a lesson it names the current lesson.
            var nextLesson=_scheduledLessons.Where(x=>x.StartTime>=lesson.EndTime).OrderBy(x=>x.StartTime).FirstOrDefault();
            var nextName=nextLesson is null?lesson.StudentName:"NEXT LESSON IS "+nextLesson.StudentName;
            var nextDetail=nextLesson is null?"Start finishing up now.":"Start finishing up for your next lesson.";
            AddAlert(lesson,"finish",lesson.FinishUpTime,"START FINISHING UP",nextName,nextDetail,false,true,false,now,alerts);
        }
        NextActionText = LessonWorkflowEngine.ActionFor(_scheduledLessons, now);
        RefreshSchedule(now);
        return alerts;
    }

    private void AddAlert(Lesson lesson,string stage,DateTimeOffset due,string title,string lessonName,string detail,bool urgent,bool finishUp,bool countdown,DateTimeOffset now,ICollection<ReminderAlert> alerts)
    {
        // Student name, round-trip start time and stage make the key, so two lessons with the same
        // name and start share alerts.
        var key = $"{lesson.StudentName}|{lesson.StartTime:O}|{stage}";
        // A finish alert stays current until the lesson ends, while other stages are current for
        // only 20 seconds after they fall due, so a late poll skips them.
        var current=stage=="finish"?now<lesson.EndTime:now<=due.AddSeconds(20);
        // HashSet.Add returns false for a known key, which blocks repeats.
        if (now >= due && current && _shownAlerts.Add(key))
            alerts.Add(new(title,lessonName,detail,urgent,finishUp,countdown));
    }
    private void SelectScheduleView(string view)
    { ScheduleView=view=="All Today"?"All Today":"Compact"; RefreshSchedule(DateTimeOffset.Now); }
    private void RefreshSchedule(DateTimeOffset? nowValue=null)
    {
        var now=nowValue??DateTimeOffset.Now;
        var ordered=_scheduledLessons.OrderBy(x=>x.StartTime).ToList();
        var active=ordered.FirstOrDefault(x=>x.StartTime<=now&&x.EndTime>now);
        var next=ordered.FirstOrDefault(x=>x.StartTime>now);
        IEnumerable<Lesson> visible=ordered;
        // Compact shows at most the last finished, the active and the next lesson; at 10:10 with
        // lessons at 9:00, 10:00, 11:00 and 12:00 (each 30 minutes), 12:00 is hidden.
        if(ScheduleView=="Compact")
        {
            var last=ordered.LastOrDefault(x=>x.EndTime<=now);
            visible=ordered.Where(x=>x==last||x==active||x==next);
        }
        Lessons.Clear();
        foreach (var lesson in visible)
        { var completed=lesson.EndTime<=now; var busy=lesson==active; var upNext=lesson==next;
          // Precedence is completed, then busy, then next, then later, so a finished lesson never
          // shows a countdown.
          var detail=completed?"Completed":busy?$"Busy until {lesson.EndTime:HH:mm}":upNext?CountdownText(lesson,now):$"Starts {lesson.StartTime:HH:mm}";
          var status=completed?"Completed":busy?"Busy":upNext?"Next":"Later";
          var badge=busy?"BUSY":upNext?"NEXT":"";
          Lessons.Add(new(lesson.StartTime, lesson.StudentName, lesson.Platform, status, detail, badge)); }
    }

    private static string CountdownText(Lesson lesson, DateTimeOffset now)
    { if(now>=lesson.StartTime)return"Lesson in progress";
      // Under a minute shows seconds with a floor of 1; 45.2 s gives "46 sec", and 4 min 10 s
      // rounds up to "5 min".
      var remaining=lesson.StartTime-now; return remaining.TotalMinutes<1?$"Starts in {Math.Max(1,(int)Math.Ceiling(remaining.TotalSeconds))} sec":$"Starts in {(int)Math.Ceiling(remaining.TotalMinutes)} min"; }
    private static bool TryTime(string value, out DateTimeOffset time)
    {
        time = default;
        // Formats follow the current culture, so "h:mm tt" needs that culture's AM/PM designators.
        if (!DateTime.TryParseExact(value, ["H:mm","HH:mm","h:mm tt"], System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var parsed)) return false;
        // Only the time of day is kept and placed on today's date; the conversion to
        // DateTimeOffset uses the local offset.
        time = DateTime.Today.Add(parsed.TimeOfDay); return true;
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Equal values return early with no event; CallerMemberName supplies the calling property's
    /// name.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName=null)
    { if (EqualityComparer<T>.Default.Equals(field, value)) return; field = value; PropertyChanged?.Invoke(this, new(propertyName)); }
}

/// <summary>
/// CanExecute is always true and CanExecuteChanged is never raised, so bound buttons stay enabled.
/// </summary>
public sealed class RelayCommand(Action action) : ICommand
{ public event EventHandler CanExecuteChanged; public bool CanExecute(object parameter)=>true; public void Execute(object parameter)=>action(); }

/// <summary>
/// A parameter that is not a T becomes default, e.g. a non-string reaches SelectScheduleView as
/// null.
/// </summary>
public sealed class RelayCommand<T>(Action<T> action) : ICommand
{ public event EventHandler CanExecuteChanged; public bool CanExecute(object parameter)=>true; public void Execute(object parameter)=>action(parameter is T value?value:default); }

/// <summary>
/// Execute is async void and returns at the first await; because CanExecute stays true, a second
/// click while a run is pending starts another run.
/// </summary>
public sealed class AsyncCommand(Func<Task> action) : ICommand
{ public event EventHandler CanExecuteChanged; public bool CanExecute(object parameter)=>true; public async void Execute(object parameter)=>await action(); }
