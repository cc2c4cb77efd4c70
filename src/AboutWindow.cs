/*
 * Backs the about window: the manual button opens a bundled document through the shell or shows a
 * notice if it is absent, another button opens a mail link, and the last one closes.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
namespace MelviVia.Windows;
public partial class AboutWindow : Window { public AboutWindow() { InitializeComponent(); } static void Open(string target) => Process.Start(new ProcessStartInfo(target){UseShellExecute=true});
 /// <summary>
 /// The manual path is resolved under the application base directory, so it does not depend on the
 /// current working directory.
 /// </summary>
 void Manual_Click(object sender, RoutedEventArgs e){string path=Path.Combine(AppContext.BaseDirectory,"Documentation","MelviVia User Manual.docx"); if(File.Exists(path))Open(path); else MessageBox.Show("The MelviVia User Manual could not be found. Please reinstall MelviVia.","User Manual",MessageBoxButton.OK,MessageBoxImage.Information);}
 void Support_Click(object sender, RoutedEventArgs e)=>Open("mailto:support@tutor-app.example");
 void Close_Click(object sender, RoutedEventArgs e)=>Close();
}
