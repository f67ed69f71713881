namespace Swaf.DataAccess
{
	/// <summary>
	/// Summary description for IDataResponse.
	/// </summary>
	public interface IDataResponse
	{
		object formatResults();
		/// <summary>
		/// The parameterless overload uses the response's own formatter.
		/// </summary>
		object formatResults(IDataFormatter format);
	}
}
