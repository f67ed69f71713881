/*
 * A data connection with reference-count calls, transaction begin, commit and rollback, and
 * several close methods.
 */
namespace Swaf.DataAccess
{
	public interface IConnectionItem 
	{
		void addRef();
		void release();

		object Connection { get; }
		object ConnectionTrans { get; }

		void beginTrans();
		void rollback();
		void commit();
		void close();
		void closeOnForceClose();
		void forceClose();

		int retryCount{get; set;}
		string encoding{get; set;}
	}
}
