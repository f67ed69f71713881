/*
 * Serializable name and value pair kept for one decorator of a field or method definition.
 */
namespace Swaf.BizObj
{
	[System.Serializable]
	public class DecoratorDef
	{
		public string decoratorName;
		public string decoratorValue;

		public DecoratorDef(string Name, string Value)
		{
			decoratorName = Name;
			decoratorValue = Value;
		}
	}
}
