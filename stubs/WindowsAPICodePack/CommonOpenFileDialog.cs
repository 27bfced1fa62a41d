// Stand-in for the Windows API Code Pack's CommonOpenFileDialog (not served here), with the members
// TaskSettings uses; it shows the framework's FolderBrowserDialog.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Shell
{
  public class CommonFileDialogResult
  {
    public bool Canceled { get; internal set; }
  }

  public class CommonOpenFileDialog
  {
    /// <summary>Only folders can be picked with the dialog shown here, whatever this says.</summary>
    public bool FoldersOnly { get; set; }
    public string Title { get; set; }
    public string InitialDirectory { get; set; }
    public string FileName { get; private set; }

    public CommonFileDialogResult ShowDialog()
    {
      using (FolderBrowserDialog dialog = new FolderBrowserDialog())
      {
        dialog.Description = Title;
        dialog.SelectedPath = InitialDirectory;
        CommonFileDialogResult result = new CommonFileDialogResult();
        result.Canceled = dialog.ShowDialog() != DialogResult.OK;
        FileName = dialog.SelectedPath;
        return result;
      }
    }
  }
}
