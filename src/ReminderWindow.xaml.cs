using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MelviVia.Windows.Models;
namespace MelviVia.Windows;
public partial class ReminderWindow : Window
{
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    int _seconds = 30;
    public ReminderWindow(ReminderAlert alert)
    {
        InitializeComponent(); AlertTitle.Text = alert.Title; AlertLesson.Text = alert.LessonName; AlertDetail.Text = alert.Detail;
        // START LESSON NOW and START FINISHING UP stand out by colour.
        if (alert.Urgent) Background = Brushes.Tomato; else if (alert.FinishUp) Background = Brushes.Gold;
        // The countdown alert counts down from 30 seconds to the lesson's start, one a second.
        if (alert.Countdown) { AlertCountdown.Text = $"{_seconds}"; _timer.Tick += (_, _) => { AlertCountdown.Text = $"{--_seconds}"; if (_seconds == 0) _timer.Stop(); }; _timer.Start(); }
    }
    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
