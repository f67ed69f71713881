namespace Swaf.BizObj
{
	/// <summary>
	/// Summary description for SourceType.
	/// </summary>
	public enum SourceType {XmlSource, BasicSource};
}
