using System;
using System.Windows;
using System.Windows.Data;

namespace Backup.ValueConverter
{
  /// <summary>
  /// Checks a filter's check box when one of its bounds is set; unchecked, it clears both bounds,
  /// checked, it leaves them to their own bindings.
  /// </summary>
  public class Bounds2Bool : IMultiValueConverter
  {
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      foreach (object value in values)
      {
        if (value != null && value != DependencyProperty.UnsetValue)
          return true;
      }
      return false;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
        System.Globalization.CultureInfo culture)
    {
      object[] result = new object[targetTypes.Length];
      for (int i = 0; i < result.Length; i++)
      {
        result[i] = true.Equals(value) ? Binding.DoNothing : null;
      }
      return result;
    }
  }
}
