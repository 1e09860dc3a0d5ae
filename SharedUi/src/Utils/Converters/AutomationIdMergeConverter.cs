/*
 * Joins all bound values with underscores, so "Login" and "Button" become "Login_Button".
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Avalonia.Data.Converters;

namespace SharedUi.Utils.Converters;

internal class AutomationIdMergeConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) => string.Join('_', values);
}
