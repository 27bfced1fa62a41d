using System.Windows;

namespace BackupGUI
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application
  {
    private void Application_Startup(object sender, StartupEventArgs e)
    {
      // The Status instance is created here but kept in no field.
      Status status = new Status();
    }
  }
}
