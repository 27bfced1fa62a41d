/*
 * Holds a task's settings dialog: OK copies each control's current value to its binding source by
 * calling UpdateSource explicitly and then closes, while Cancel closes without any such push. For
 * the created, modified and size filters, the checkbox state picks which bindings get pushed. Two
 * browse buttons find the text box they fill through the DataContext set in the constructor, and a
 * folder picker writes the chosen path into that box.
 */
using Microsoft.Windows.Controls;
using Microsoft.WindowsAPICodePack.Shell;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using DatePicker = Microsoft.Windows.Controls.DatePicker;

namespace BackupGUI
{
  /// <summary>
  /// Interaction logic for TaskSettings.xaml
  /// </summary>
  public partial class TaskSettings : Window
  {
		public TaskSettings()
		{
			this.InitializeComponent();

      // Each browse button carries the text box it fills as its DataContext, which Button_Click
      // reads back; a new browse button needs the same assignment.
      this.btnSelectSource.DataContext = this.txtSource;
      this.btnSelectTarget.DataContext = this.txtTarget;
		}

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
      this.txtSource.GetBindingExpression(TextBox.TextProperty).UpdateSource();
      this.txtTarget.GetBindingExpression(TextBox.TextProperty).UpdateSource();
      this.txtInclude.GetBindingExpression(TextBox.TextProperty).UpdateSource();
      this.txtExclude.GetBindingExpression(TextBox.TextProperty).UpdateSource();

      this.chkACL.GetBindingExpression(ToggleButton.IsCheckedProperty).UpdateSource();
      this.chkADS.GetBindingExpression(ToggleButton.IsCheckedProperty).UpdateSource();
      this.chkFullBackup.GetBindingExpression(ToggleButton.IsCheckedProperty).UpdateSource();
      this.chkRecursive.GetBindingExpression(ToggleButton.IsCheckedProperty).UpdateSource();
      this.chkHidden.GetBindingExpression(ToggleButton.IsCheckedProperty).UpdateSource();
      this.chkSystem.GetBindingExpression(ToggleButton.IsCheckedProperty).UpdateSource();

      // A checked filter pushes its two range fields. An unchecked one instead pushes the
      // multi-binding on the checkbox itself, leaving the range fields' sources as they were.
      if (this.chkCreated.IsChecked == true)
      {
        this.createdFrom.GetBindingExpression(DatePicker.SelectedDateProperty).UpdateSource();
        this.createdTo.GetBindingExpression(DatePicker.SelectedDateProperty).UpdateSource();
      }
      else
      {
        BindingOperations.GetMultiBindingExpression(chkCreated, ToggleButton.IsCheckedProperty).UpdateSource();
      }

      if (this.chkModified.IsChecked == true)
      {
        this.modifiedFrom.GetBindingExpression(DatePicker.SelectedDateProperty).UpdateSource();
        this.modifiedTo.GetBindingExpression(DatePicker.SelectedDateProperty).UpdateSource();
      }
      else
      {
        BindingOperations.GetMultiBindingExpression(chkModified, ToggleButton.IsCheckedProperty).UpdateSource();
      }

      if (this.chkSize.IsChecked == true)
      {
        this.txtMinSize.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        this.txtMaxSize.GetBindingExpression(TextBox.TextProperty).UpdateSource();
      }
      else
      {
        BindingOperations.GetMultiBindingExpression(this.chkSize, ToggleButton.IsCheckedProperty).UpdateSource();
      }
      
      this.Close();
    }

    /// <summary>
    /// Looks only at direct visual children, so a TextBox nested inside a Grid inside the given
    /// visual is not returned.
    /// </summary>
    private List<TextBox> EnumTextBox(Visual visual)
    {
      List<TextBox> list = new List<TextBox>();

      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
      {
        Visual child = VisualTreeHelper.GetChild(visual, i) as Visual;

        if (child is TextBox)
        {
          list.Add(child as TextBox);
        }
      }

      return list;
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }

    private void createdFrom_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {

    }

    private void txtSource_TextChanged(object sender, TextChangedEventArgs e)
    {

    }

    /// <summary>
    /// Shared by both browse buttons; the target text box comes from the sender's DataContext, not
    /// from the sender's name.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
      Button btn = sender as Button;
      TextBox txt = btn.DataContext as TextBox;
     
      CommonOpenFileDialog dialog = new CommonOpenFileDialog();
      dialog.FoldersOnly = true;
      dialog.Title = "Pfad wählen";
      // The path already typed in the box becomes the folder the picker opens at.
      dialog.InitialDirectory = txt.Text;

      // Only a confirmed choice overwrites the box; cancelling the picker keeps the old text.
      if (dialog.ShowDialog().Canceled == false)
      {
        txt.Text = dialog.FileName;
      }
    }
  }
}
