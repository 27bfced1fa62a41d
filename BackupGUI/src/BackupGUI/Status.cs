using System;
using System.Windows;
using BackupLib;
using BackupLib.Remoting;

namespace BackupGUI
{
  /// <summary>
  /// Interaction logic for Status.xaml: shows the project's tasks and schedule, edits and saves
  /// them, and drives the service, whose events it shows.
  /// </summary>
  public partial class Status : Window
  {
    private BackupProject project;
    private IBackupTask server;
    private BackupEventSink sink;

    public Status()
    {
      this.InitializeComponent();

      project = XML.Deserialize();
      this.DataContext = project;

      // The service is joined as a client; its events arrive on a remoting thread.
      try
      {
        IPCHelper.RegisterClient();
        server = new ServerMethods();
        sink = new BackupEventSink(server);
        sink.OnStart += sink_OnStart;
        sink.OnFile += sink_OnFile;
        sink.OnStop += sink_OnStop;
      }
      catch (Exception ex)
      {
        ServiceUnreachable(ex);
      }

      // App keeps no reference, so the window shows itself.
      this.Show();
    }

    private void ServiceUnreachable(Exception ex)
    {
      sink = null;
      txtStatus.Text = "Dienst nicht erreichbar: " + ex.Message;
    }

    /// <summary>
    /// Calls the service, saying so when it can't be reached.
    /// </summary>
    private void CallService(Action call)
    {
      if (sink == null)
      {
        txtStatus.Text = "Dienst nicht erreichbar";
        return;
      }

      try
      {
        call();
      }
      catch (Exception ex)
      {
        ServiceUnreachable(ex);
      }
    }

    private void sink_OnStart(object sender, BackupEventArgs e)
    {
      this.Dispatcher.BeginInvoke(new Action(() =>
      {
        prgBackup.Value = 0;
        txtStatus.Text = "Sicherung läuft";
      }));
    }

    private void sink_OnFile(object sender, BackupFileEventArgs e)
    {
      this.Dispatcher.BeginInvoke(new Action(() =>
      {
        prgBackup.Value = e.Progress;
        if (e.Failed)
        {
          txtStatus.Text = e.Message + ": " + e.Path + " (" + e.Details + ")";
        }
      }));
    }

    private void sink_OnStop(object sender, BackupFinishedEventArgs e)
    {
      this.Dispatcher.BeginInvoke(new Action(() =>
      {
        prgBackup.Value = 1;
        txtStatus.Text = String.Format("Fertig: {0} gesichert, {1} fehlgeschlagen, {2} übersprungen", e.Successful, e.Failed, e.Ignored);
      }));
    }

    private void btnNew_Click(object sender, RoutedEventArgs e)
    {
      BackupTask task = new BackupTask();
      project.AddTask(task);
      lstTasks.SelectedItem = task;
    }

    private void btnEdit_Click(object sender, RoutedEventArgs e)
    {
      BackupTask task = lstTasks.SelectedItem as BackupTask;
      if (task == null)
      {
        return;
      }

      TaskSettings settings = new TaskSettings();
      settings.Owner = this;
      settings.DataContext = task;
      settings.ShowDialog();
      // IncludeString and ExcludeString have no change notification.
      lstTasks.Items.Refresh();
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
      XML.Serialize(project);
      txtStatus.Text = "Gespeichert";
      CallService(() => server.ReloadProject());
    }

    private void btnBackup_Click(object sender, RoutedEventArgs e)
    {
      CallService(() => server.DoBackup());
    }

    private void btnPause_Click(object sender, RoutedEventArgs e)
    {
      CallService(() => server.Pause());
    }

    private void btnStop_Click(object sender, RoutedEventArgs e)
    {
      CallService(() => server.Stop());
    }

    private void Window_Closed(object sender, EventArgs e)
    {
      // The service would go on calling a closed window's handlers.
      CallService(() => sink.Dispose());
    }
  }
}
