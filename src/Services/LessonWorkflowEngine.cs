/*
 * Chooses the earliest lesson that has not yet ended and returns a prompt for the time window now
 * falls in, testing windows from finish-up back to preparation.
 */
using MelviVia.Windows.Models;

namespace MelviVia.Windows.Services;

public static class LessonWorkflowEngine
{
    public static string ActionFor(IEnumerable<Lesson> lessons, DateTimeOffset now)
    {
        var ordered = lessons.OrderBy(lesson => lesson.StartTime).ToList();
        var next = ordered.FirstOrDefault(lesson => lesson.EndTime > now);
        if (next is null) return "No more lessons scheduled today.";
        if (now >= next.FinishUpTime && now < next.EndTime) return $"Finish up with {next.StudentName}.";
        if (now >= next.StartNowTime && now < next.StartTime) return $"START NOW - {next.StudentName} starts in seconds.";
        if (now >= next.JoinTime && now < next.StartNowTime) return $"Join {next.StudentName} now.";
        if (now >= next.OneMinuteTime && now < next.JoinTime) return $"{next.StudentName} starts in one minute.";
        if (now >= next.PreparationTime && now < next.OneMinuteTime) return $"Prepare for {next.StudentName}.";
        // Outside every window the countdown rounds up, so 90 seconds reads 2 minutes, and is
        // clamped at 0 once StartTime has passed.
        var minutes = Math.Max(0, (int)Math.Ceiling((next.StartTime - now).TotalMinutes));
        return $"Next: {next.StudentName} in {minutes} minutes.";
    }
}
