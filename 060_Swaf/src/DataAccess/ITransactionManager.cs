/*
 * A keyed registry of connection items plus a participant count, participant add and remove, and a
 * per-identity vote check.
 */
namespace Swaf.DataAccess
{
	/// <summary>
	/// Summary description for ITransactionManager.
	/// </summary>
	public interface ITransactionManager
	{
		IConnectionItem getConnection(string key);
		void addConnection(string key, IConnectionItem conn);
		int Participants {get;}
		void addParticipant(object p);
		void removeParticipant(object p);
		bool hasIdentityVoted(object id);
	}

}
