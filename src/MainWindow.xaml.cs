/*
 * Binds the window to a MainViewModel, shows licence status, and runs two dispatcher timers on the
 * UI thread. One timer refreshes the saved calendar, and the other opens a reminder window for
 * each due alert. On load, the stored licence status is shown first, so the panel is filled before
 * launch verification finishes. The verified result then replaces it.
 */
using System.Windows;
using System.Windows.Threading;
using MelviVia.Windows.Services;
namespace MelviVia.Windows;
public partial class MainWindow : Window
{
    readonly MainViewModel _viewModel = new();
    /// <summary>
    /// The licensing service is the one owned by the running App, not a new instance.
    /// </summary>
    readonly LicensingService _licensing = ((App)Application.Current).Licensing;
    // The saved calendar link is refreshed on load and every 15 minutes after.
    readonly DispatcherTimer _calendarTimer = new() { Interval = TimeSpan.FromMinutes(15) };
    // Each second the due reminders are shown, and the next action and countdowns kept current.
    readonly DispatcherTimer _reminderTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    public MainWindow()
    {
        InitializeComponent(); DataContext = _viewModel;
        _calendarTimer.Tick += async (_, _) => await _viewModel.RefreshSavedCalendarAsync();
        // Every due alert gets its own non-modal window, so several alerts at once stack as
        // separate windows.
        _reminderTimer.Tick += (_, _) => { foreach (var alert in _viewModel.GetDueAlerts(DateTimeOffset.Now)) new ReminderWindow(alert).Show(); };
    }
    async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ShowLicence(_licensing.GetStoredStatus());
        // Timers start before the awaited verification, so reminders and refreshes run even while
        // the licence check is pending.
        _calendarTimer.Start(); _reminderTimer.Start();
        ShowLicence(await _licensing.VerifyOnLaunchAsync());
        await _viewModel.RefreshSavedCalendarAsync();
    }
    void ShowLicence(LicenceResult result) { LicenceHeading.Text = result.Heading; LicenceDetail.Text = result.Detail; }
    async void Activate_Click(object sender, RoutedEventArgs e) => ShowLicence(await _licensing.ActivateAsync(LicenceKey.Text));
    void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();
}
