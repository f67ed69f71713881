using System;

namespace Swaf.Gui.AspNet2
{
	/// <summary>
	/// Marks a method or property as requiring localization.
	/// </summary>
	[AttributeUsage( AttributeTargets.Method | AttributeTargets.Property )]
	public class LocalizationAttribute : Attribute
	{
		/// <summary>
		/// Key stays empty unless a constructor sets it.
		/// </summary>
		public string Key = "";
		/// <summary>
		/// False unless the two-argument constructor passes true.
		/// </summary>
		public bool KeyIsPropName = false;

		public LocalizationAttribute() {}
		public LocalizationAttribute( string key )
		{
			Key = key;
		}
		public LocalizationAttribute( string key, bool isPropName )
		{
			Key = key;
			KeyIsPropName = isPropName;
		}
	}
}
