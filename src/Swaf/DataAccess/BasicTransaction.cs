/*
 * Counts commit and rollback votes, keeps the connections used under the transaction by string
 * key, and tracks participants. When removing a participant empties the set, every stored
 * connection is rolled back if any rollback vote remains, otherwise committed, and each is then
 * force-closed. Vote counts change through Interlocked, while participant changes are made under a
 * lock on the participant map.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;

using Swaf.BizRule;

namespace Swaf.DataAccess
{
	internal class BasicTransaction : ITransaction, ITransactionManager
	{
		protected IDictionary m_participants = new Hashtable();
		protected IDictionary m_connections = new Hashtable();
		protected int m_rollbackVotes = 0;
		protected int m_commitVotes = 0;
		/// <summary>
		/// Holds the UniqueId of each running rule that voted, which hasIdentityVoted looks
		/// through.
		/// </summary>
		protected IList m_voters = new ArrayList();
		private TransactionState m_state = TransactionState.notSet;

		public BasicTransaction()
		{
		}

		public TransactionState State
		{
			get
			{
				return m_state;
			}
		}

		#region ITransaction Members

		public void voteRollBack()
		{
			System.Threading.Interlocked.Increment(ref m_rollbackVotes);
			// A vote is recorded in m_voters only when the current thread is running a rule.
			IRunningRule runningRule = ((IRuleManagerEx)Application.currentApp.ruleMgr).CurrentThreadRunningRule;
			if(runningRule != null)
				m_voters.Add(runningRule.UniqueId);
		}

		public void voteCommit()
		{
			System.Threading.Interlocked.Increment(ref m_commitVotes);
			IRunningRule runningRule = ((IRuleManagerEx)Application.currentApp.ruleMgr).CurrentThreadRunningRule;
			if(runningRule != null)
				m_voters.Add(runningRule.UniqueId);
		}

		public void undoRollbackVote()
		{
			// With no rollback votes the call changes nothing, so undo calls cannot push the count
			// below zero on their own.
			if(m_rollbackVotes > 0)
				System.Threading.Interlocked.Decrement(ref m_rollbackVotes);
			else
			{
				// rollback votes are already 0!
			}
		}

		public IConnectionItem getConnection(string key)
		{
			return (IConnectionItem) m_connections[key];
		}

		public void addConnection(string key, IConnectionItem conn)
		{
			m_connections[key] = conn;
		}

		#endregion

		#region ITransactionManager Members

		public int Participants
		{
			get
			{
				lock(m_participants)
				{
					return m_participants.Count;
				}
			}
		}

		public void addParticipant(object p)
		{
			lock(m_participants)
			{
				// Each participant is its own key, so adding the same object twice counts it once.
				m_participants[p] = p;
			}
		}

		public void removeParticipant(object p)
		{
			lock(m_participants)
			{
				m_participants.Remove(p);

				// Completion runs while the participant lock is still held.
				if(m_participants.Count == 0)
					completeTransaction(0);
			}
		}

		public bool hasIdentityVoted(object id)
		{
			// Ids must be boxed longs, since both the cast and the foreach over m_voters unbox to
			// long.
			Debug.Assert(id is long);
			long longId = (long) id;
			foreach(long voterId in m_voters)
				if(voterId == longId)
					return true;

			return false;
		}

		#endregion

		protected virtual void completeTransaction(int force)
		{
			bool rollback = false;
			// && binds first: force 0 rolls back only if a rollback vote exists, a positive force
			// commits regardless, and a negative force always rolls back.
			if(m_rollbackVotes > 0 && force <= 0 || force < 0)
				rollback = true;

			Exception firstError = null;
			foreach(IConnectionItem conItem in m_connections.Values)
			{
				// A failing connection does not stop the others; each is closed in finally, and
				// the first error is rethrown after all are handled.
				try
				{
					if(rollback)
						conItem.rollback();
					else
						conItem.commit();
				}
				catch(Exception e)
				{
					if(firstError == null)
						firstError = e;
				}
				finally
				{
					conItem.forceClose();
				}
			}
			if(firstError != null)
				throw firstError;
		}

	}
}
