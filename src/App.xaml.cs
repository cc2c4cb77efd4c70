using MelviVia.Windows.Services;
namespace MelviVia.Windows;
public partial class App : System.Windows.Application { public LicensingService Licensing { get; } = new();
}
