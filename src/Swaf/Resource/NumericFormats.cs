/*
 * Numeric format styles taken by the format overloads; the same names as the Localization enum.
 */
using System;
namespace Swaf.Resource
{
	public enum NumericFormats
	{
		Currency, Decimal, Scientific, FixedPoint, General, Number, Percent, RoundTrip, Hexadecimal
	}
}
