using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Data;

namespace Backup.ValueConverter
{
  /// <summary>
  /// Shows a list of patterns as "a; b" and reads such a text back into a list, leaving out empty
  /// entries.
  /// </summary>
  public class List2String : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      IEnumerable<string> list = value as IEnumerable<string>;
      if (list == null)
        return String.Empty;

      return String.Join("; ", list);
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
    {
      ObservableCollection<string> list = new ObservableCollection<string>();
      foreach (string entry in (value as string ?? String.Empty).Split(';'))
      {
        if (entry.Trim().Length > 0)
          list.Add(entry.Trim());
      }
      return list;
    }
  }
}
