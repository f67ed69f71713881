/*
 * Saves a value to a file path using a template and an overwrite flag.
 */
namespace Swaf.DataAccess
{
	public interface IDataPersistence 
	{
		void save(object val, string filePath, string templ, bool overwrite);
	}
}
