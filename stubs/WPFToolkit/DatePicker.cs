// Stand-in for the WPF Toolkit's DatePicker (package WPFToolkit, not served here): the framework's
// System.Windows.Controls.DatePicker under the toolkit's names.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/wpf/2008/toolkit", "Microsoft.Windows.Controls")]

namespace Microsoft.Windows.Controls
{
  public class DatePicker : System.Windows.Controls.DatePicker
  {
    static DatePicker()
    {
      // Keeps the framework's look, which is keyed to its own type.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(DatePicker), new FrameworkPropertyMetadata(typeof(System.Windows.Controls.DatePicker)));
    }
  }
}
