namespace Swaf.DataAccess
{
	/// <summary>
	/// Summary description for INewDataFormatter.
	/// </summary>
	public interface INewDataFormatter
	{
		/// <summary>
		/// Source code and class name for a formatter class.
		/// </summary>
		string FormatterClassCode{get;}
		string FormatterClassName{get;}
	}
}
