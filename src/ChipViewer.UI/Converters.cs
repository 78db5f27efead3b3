/*
 * WPF value converters for XAML bindings: bool to Visibility, bool negation, bool to an add-button
 * caption, a non-empty string to Visibility, and a positive int to Visibility. Each converter maps
 * null or a value of the wrong type to a fixed fallback instead of throwing. Only the first two
 * convert back meaningfully. AddButtonConverter converts back to false, and the last two throw
 * NotSupportedException.
 */
using System.Globalization;
using System.Windows.Data;

namespace ChipViewer.UI;

/// <summary>
/// bool → Visibility 转换器
/// </summary>
public class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return boolValue ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        // Null or any non-bool gives Collapsed. Hidden is never produced.
        return System.Windows.Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is System.Windows.Visibility visibility)
        {
            // Hidden and Collapsed both convert back to false.
            return visibility == System.Windows.Visibility.Visible;
        }
        return false;
    }
}

/// <summary>
/// bool 取反转换器
/// </summary>
public class InvertedBooleanConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return !boolValue;
        }
        // Null or a non-bool gives true here, while ConvertBack falls back to false, so the two
        // directions handle unexpected input differently.
        return true;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return !boolValue;
        }
        return false;
    }
}

/// <summary>
/// bool → AddButtonText 转换器
/// </summary>
public class AddButtonConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool isAdded)
        {
            return isAdded ? "✓ 已添加" : "添加";
        }
        return "添加";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Returns false whatever the caption is, so a two-way binding would always write false
        // back to the source.
        return false;
    }
}

/// <summary>
/// 非空字符串 → Visibility 转换器
/// </summary>
public class NonEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, empty and non-string values collapse. A whitespace-only string such as " " is
        // non-empty and shows as Visible.
        if (value is string str && !string.IsNullOrEmpty(str))
            return System.Windows.Visibility.Visible;
        return System.Windows.Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// 计数 > 0 → Visibility 转换器
/// </summary>
public class CountToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed int is counted: zero, negatives, a long or the string "3" all give
        // Collapsed.
        if (value is int count && count > 0)
            return System.Windows.Visibility.Visible;
        return System.Windows.Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
