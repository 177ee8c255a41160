/*
 * WPF value converter that turns a double progress value into localized title text followed by the
 * percentage; values of any other type become an empty string.
 */
namespace ScreeRecSetup.Converts
{
	using System;
	using System.Globalization;
	using System.Windows.Data;

	using ScreeRecSetup.Help;

	public class ProgressConverts : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is double progress)
			{
				// The value is shown as a percentage as given, not scaled: 42.37 gives "(42.4%)",
				// 7 gives "(07.0%)" and 0.5 gives "(00.5%)".
				return string.Format("{0}({1:00.0}%)", LanguageHelper.GetValue("Title_trip10"), progress);
			}

			return string.Empty;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
