/*
 * Contract for hooks that receive a database connection when it opens and when it closes.
 */
using System.Data;
namespace Swaf.DataAccess{
	public interface IDbConnectionHook {
		void processOpen(IDbConnection db);
		void processClose(IDbConnection db);
	}
}
