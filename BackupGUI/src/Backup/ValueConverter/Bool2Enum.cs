using System;
using System.Windows.Data;

namespace Backup.ValueConverter
{
  public class Bool2Enum : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      string str = parameter as string;
      if (str == null)
        return System.Windows.DependencyProperty.UnsetValue;

      // value must be an enum member; Enum.Parse below throws if parameter names no member.
      if (Enum.IsDefined(value.GetType(), value) == false)
        return System.Windows.DependencyProperty.UnsetValue;

      object result = Enum.Parse(value.GetType(), str);
      // Checked only when the bound value equals the enum member named by the converter parameter.
      if (result.Equals(value))
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Returns the member named by the parameter when checked; unchecking writes nothing, so the
    /// button that loses its check leaves the newly chosen member in place.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
    {
      string parameterString = parameter as string;
      if (parameterString == null)
        return System.Windows.DependencyProperty.UnsetValue;

      if (false.Equals(value))
        return Binding.DoNothing;

      return Enum.Parse(targetType, parameterString);
    }
  }
}
