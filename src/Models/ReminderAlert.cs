/*
 * Holds one reminder's texts and the flags that pick its colour and countdown.
 */
namespace MelviVia.Windows.Models;

public sealed record ReminderAlert(
    string Title,
    string LessonName,
    string Detail,
    bool Urgent,
    bool FinishUp,
    bool Countdown);
