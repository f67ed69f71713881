/*
 * Numeric types that numberFromString can be asked for; the same names as the Localization enum.
 */
using System;

namespace Swaf.Resource
{
	public enum NumberTypes
	{
		Decimal, Double, Float, Int, Long, Short, UInt, ULong, UShort
	}
}
