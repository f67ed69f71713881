/*
 * Converts shipping dimensions and weights between free-text units and whole hundredths of an inch
 * or whole ounces. Each method tests the unit text against the unit patterns in a fixed order and
 * uses the first match. Unrecognized units give zero.
 */
using System.Text.RegularExpressions;

namespace ShipBoxCalc {
	public class Measure {
		/// <summary>
		/// The patterns are unanchored and ignore case, so they match anywhere in the text; when
		/// text fits more than one pattern, the order of the checks decides which unit wins.
		/// </summary>
		protected static Regex s_cm = new Regex(@"(cm(\.)?|centimeter(s)?)", RegexOptions.IgnoreCase);
		protected static Regex s_mm = new Regex(@"(mm(\.)?|milimeter(s)?)", RegexOptions.IgnoreCase);
		protected static Regex s_inch = new Regex(@"(in(\.)?|inch(es)?)", RegexOptions.IgnoreCase);
		protected static Regex s_feet = new Regex(@"(ft(\.)?|feet|foot)", RegexOptions.IgnoreCase);
		protected static Regex s_pound = new Regex(@"(lb(\.)?|lbs|lbm|pound(s)?)", RegexOptions.IgnoreCase);
		protected static Regex s_kg = new Regex(@"(kg(\.)?|kilo(gram)?(s)?|kgs)", RegexOptions.IgnoreCase);
		protected static Regex s_oz = new Regex(@"(oz(\.)?|ounce(s)?)", RegexOptions.IgnoreCase);


		public static int convertToHundredthsOfInch(decimal val, string measure) {
			// Casting truncates toward zero: 10 cm is 3.937 inches, which gives 393 hundredths.
			if (s_cm.IsMatch(measure))
				return (int)((val / 2.54m) * 100m);
			if (s_mm.IsMatch(measure))
				return (int)((val / 25.4m) * 100m);
			if (s_inch.IsMatch(measure))
				return (int)(val * 100m);
			// One foot is 12 inches, or 1200 hundredths, so 2 ft gives 2400.
			if (s_feet.IsMatch(measure))
				return (int)(val * 1200m);

			return 0;
		}

		public static int convertToOunces(decimal val, string measure) {
			if (s_pound.IsMatch(measure))
				return (int)(val * 16m);
			// Truncated like the other conversions: 1 kg gives 35.274, which becomes 35 ounces.
			if (s_kg.IsMatch(measure))
				return (int)(val * 35.274m);
			if (s_oz.IsMatch(measure))
				return (int)val;

			return 0;
		}

		/// <summary>
		/// Reverses the length conversion without truncating: 393 hundredths in cm gives 3.93 ×
		/// 2.54 = 9.9822.
		/// </summary>
		public static decimal convertFromHundredsthOfInch(int val, string measure) {
			if (s_cm.IsMatch(measure))
				return (decimal)val / 100m * 2.54m;
			if (s_mm.IsMatch(measure))
				return (decimal)val / 100m * 25.4m;
			if (s_inch.IsMatch(measure))
				return (decimal)val / 100m;
			if (s_feet.IsMatch(measure))
				return (decimal)val / 1200m;

			return 0m;
		}

		public static decimal convertFromOunces(int val, string measure) {
			if (s_pound.IsMatch(measure))
				return (decimal)val / 16m;
			if (s_kg.IsMatch(measure))
				return (decimal)val / 35.274m;
			if (s_oz.IsMatch(measure))
				return (decimal)val;

			return 0m;
		}
	}
}
