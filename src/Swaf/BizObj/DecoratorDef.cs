using System;

namespace Swaf.BizObj
	{
	/// <summary>
	/// A serializable class for XmlSerialization Only.
	/// 
	/// Common Keys and Values to use here are as follows:
	///   'ValidEnum', values are 'true' or 'false'
	///   'MaxLength', values are numbers 
	///   'MinLength', values are numbers
	///   'mandatory', values are 'true' or 'false'
	///   'default', values are anything
	/// </summary>
	[Serializable()]
	public class DecoratorDef
		{
		/// <summary>
		/// Holds a key such as 'MaxLength'. decoratorValue always holds the value as text, so
		/// readers must parse numbers and booleans.
		/// </summary>
		public string decoratorName;
		public string decoratorValue;
		public DecoratorDef(string Name, string Value)
			{
			decoratorName = Name;
			decoratorValue = Value;
			}
		}
	}
