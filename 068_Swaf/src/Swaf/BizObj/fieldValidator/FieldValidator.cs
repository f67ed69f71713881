using System;

namespace Swaf.BizObj.fieldValidator
{
	// Abstract base class for validator classes.
	// As facilitated by Prototype.cs, each concrete subclass implements a create method
	// to create fully initialized, immutable instances of the subclass.
	// The fully initialized instances are stored in a map and references to them are
	// returned to FieldValidator.cs in response to an appropriate request.
	[Serializable]
	public abstract class FieldValidator
	{
		//
		// Constructor
		//
		protected internal FieldValidator (string context)
		{
			context_ = context;
		}

		/// <summary>
		/// Always throws, so callers' fallback returns are never reached.
		/// </summary>
		protected internal static void parseError (string message)
		{
			throw new ParseError (message);
		}
			
		/// <summary>
		/// A bad or out-of-range value becomes a ParseError carrying the context. A null s throws
		/// NullReferenceException from ToString instead.
		/// </summary>
		protected internal static long toLong (string context, object s)
		{
			try {
				// Parsing uses the current culture's number format.
				return long.Parse (s.ToString ());
			} catch (FormatException e) {
				parseError("expected an integer; found \"" + s + "\": " + e.Message + ": " + context);
			} catch (OverflowException e) {
				parseError("expected an integer; found \"" + s + "\": " + e.Message + ": " + context);
			}
			return 0;
		}

		protected internal static int toInt (string context, object s)
		{
			try {
				return Int32.Parse (s.ToString ());
			} catch (FormatException e) {
				parseError("expected an integer; found \"" + s + "\": " + e.Message + ": " + context);
			} catch (OverflowException e) {
				parseError("expected an integer; found \"" + s + "\": " + e.Message + ": " + context);
			}
			return 0;
		}

		/// <summary>
		/// Only FormatException is turned into a ParseError here.
		/// </summary>
		protected internal static double toDouble (string context, object s)
		{
			try {
				return Double.Parse(s.ToString ());
			} catch (FormatException e) {
				parseError("expected a floating point number; found \"" + s + "\": " + e.Message + ": " + context);
			}
			return 0;
		}

		public class NotValid : Swaf.BaseException
		{
			public NotValid(string bizObjType, string name, string newValue, string details)
				: base (bizObjType + "." + name + " can't be changed to " + newValue + ": " + details) {
				// Every NotValid is logged when built, so Application.currentApp must be set.
				Application.currentApp.Log.println (-1, "Throwing " + this);
			}
			public NotValid(string bizObjType, string name, string newValue, string details, System.Exception innerException)
				: base (bizObjType + "." + name + " can't be changed to " + newValue + ": " + details, innerException) {
				Application.currentApp.Log.println (-1, "Throwing " + this);
			}
			/// <summary>
			/// Needed so the exception can be rebuilt when deserialized.
			/// </summary>
			public NotValid(System.Runtime.Serialization.SerializationInfo info,
			                System.Runtime.Serialization.StreamingContext context) : base (info, context)
			{ }
		}

		public abstract string validateNoThrow (IBizObj bizObj, string name, string newValue);
		public abstract string details (string prefix);
		/// <summary>
		/// Concrete validators return a fully initialized instance for the given context.
		/// </summary>
		protected internal abstract FieldValidator create (string context, string a, string b, string c);

		//
		// Data Access methods
		//
		public void setPatternMatch (string pattern, System.Text.RegularExpressions.Regex regex)
		{
			patternString_ = pattern;
			regexp_ = regex;
		}
		public override string ToString ()
		{ return context_; }

		//
		// Properties
		//
		public virtual string pattern
		{ get { return patternString_ ; } }
		public virtual System.Text.RegularExpressions.Regex regexp
		{ get { return regexp_ ; } }

		//
		// Data Members
		//
		protected internal string context_;
		// the pattern and regexp are a redundant pair added for exact integer addition.  A more
		// efficient solution might signal overflow exceptions.  In that case, these two would not be needed.
		private string patternString_;
		private System.Text.RegularExpressions.Regex regexp_;
	}
}
