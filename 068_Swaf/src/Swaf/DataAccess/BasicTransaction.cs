/*
 * Coordinates one unit of work across several connections: callers register as participants, cast
 * commit or rollback votes, and removing the last participant commits or rolls back every
 * registered connection. Connections are stored by key through the ITransactionManager members.
 * Votes are counted with Interlocked and tagged with the running rule's unique id when one exists.
 * Completion closes every connection whether or not its commit or rollback succeeded.
 */
using System;
using System.Collections;
using System.Threading;

using Swaf;
using Swaf.Logging;

namespace Swaf.DataAccess {
    class BasicTransaction : ITransaction, ITransactionManager {

        #region Data
        protected IDictionary m_participants = new Hashtable();
        protected IDictionary m_connections = new Hashtable();
        protected int m_rollbackVotes;
        protected int m_commitVotes;

        protected IList m_voters = new ArrayList();

        #endregion

        #region Private Methods
        /// <summary>
        /// force picks the outcome: above zero always commits, below zero always rolls back, and
        /// zero rolls back when at least one rollback vote is outstanding; e.g. two commit votes
        /// and one rollback vote with force 0 roll back.
        /// </summary>
        protected virtual void completeTransaction(int force) {
            bool doRollback = false;

            if ((m_rollbackVotes > 0 && force <= 0) || force < 0) {
                doRollback = true;
            }

            // Every connection is processed even after a failure; only the first exception is
            // rethrown, after all connections are closed, and later ones are dropped.
            Exception firstError = null;
            foreach(IConnectionItem itm in m_connections.Values) {
                try {
                    if(doRollback) {
                        itm.rollback();
                    } else {
                        itm.commit();
                    }
                } catch(Exception e) {
                    if(firstError == null) {
                        firstError = e;
                    }
                } finally {
                    itm.forceClose();
                }
            }
            if(firstError != null) {
                throw firstError;
            }
        }
        #endregion

        #region ITransaction Members

        public TransactionState State {
            get { return m_state; }
        }

        public void voteRollBack() {
            Interlocked.Increment(ref m_rollbackVotes);

            // Track who voted so you can look back and make sure everyone is accounted for.
            Swaf.BizRule.IRunningRule rr = ((Swaf.BizRule.IRuleManagerEx)Application.currentApp.ruleMgr).CurrentThreadRunningRule;
            if(rr != null) {
                m_voters.Add(rr.UniqueId);
            }
        }

        public void voteCommit() {
            Interlocked.Increment(ref m_commitVotes);

            // Track who voted so you can look back and make sure everyone is accounted for.
            Swaf.BizRule.IRunningRule rr = ((Swaf.BizRule.IRuleManagerEx)Application.currentApp.ruleMgr).CurrentThreadRunningRule;
            if(rr != null) {
                m_voters.Add(rr.UniqueId);
            }
        }

        /// <summary>
        /// Keeps the rollback count from going below zero when no rollback vote is outstanding.
        /// </summary>
        public void undoRollbackVote() {
            if(m_rollbackVotes > 0) {
                Interlocked.Decrement(ref m_rollbackVotes);
            }
        }

        TransactionState m_state;

        #endregion

        #region ITransactionManager Members

        public IConnectionItem getConnection(string key) {
            return (IConnectionItem)m_connections[key];
        }

        /// <summary>
        /// A second add under the same key replaces the earlier item, and only the stored item is
        /// committed and closed at completion.
        /// </summary>
        public void addConnection(string key, IConnectionItem conn) {
            m_connections[key] = conn;
        }

        #endregion

        #region ITransaction Members

        public int Participants {
            get {
                int ret = 0;

                lock(m_participants) {
                    ret = m_participants.Count;
                }
                return ret;
            }
        }

        public void addParticipant(object p) {
            lock(m_participants) {
                m_participants[p] = p;
            }
        }

        /// <summary>
        /// Completion runs inside the participant lock, so addParticipant callers wait until every
        /// connection has been committed or rolled back; a removal that leaves the table empty
        /// completes the transaction.
        /// </summary>
        public void removeParticipant(object p) {
            lock (m_participants) {
                m_participants.Remove(p);
                if (m_participants.Count == 0) {
                    completeTransaction(0);
                }
            }
        }

        /// <summary>
        /// id must be a boxed long to match the recorded rule ids; votes cast with no running rule
        /// are counted but never found here.
        /// </summary>
        public bool hasIdentityVoted(object id) {
            long id1 = (long)id;

            foreach (long l in m_voters) {
                if(l == id1) {
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
