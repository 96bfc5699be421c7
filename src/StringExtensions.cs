using System;

namespace JournalWork
{
	/// <summary>
	/// Расширение для методов строк.
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>
		/// Перевод строки в целочисленный формат. Если невозможно перевести, то вернется 0.
		/// </summary>
		public static Int32 ToInt32(this String value)
		{
			Int32 result;
			// Null, non-numeric or out-of-range text all yield 0, the same as a real "0".
			if (!Int32.TryParse(value, out result))
				return 0;
			return result;
		}
	}
}
