using System.Data;

namespace Swaf.DataAccess
{
      /// <summary>
      /// AdoNetConnectionItem represents an IConnectionItem data structure that is behind a factory of type BasicIConnectionDBFactory.  
      /// </summary>
      /// <remarks>
      /// The currently defined design in the Framework for accessing traditional relational databases (like Oracle/SQL Server) is through an IConnection derived object.
      /// AdoNetConnection is a wrapper around an IDbConnection object.  These are used as a data pool in a ConnectionPool derived object.
      /// The BasicConnectionPool class can pool these AdoNetConnections (or any other object supporting the IConnectionItem interface).  These from connections must be cached in a IConnectionPool derive to pool the connections.
      /// Connection pooling goes further than just holding objects...it allocates a pool of objects...that can be shared based on locality in a single or multithreaded enviornment.
      /// These pools are typically held off a top level IConnection object
      /// </remarks>
      public class AdoNetConnectionItem : BasicConnectionItem
      {
            /// <summary>
            /// Set only by beginTrans; commit and rollback do nothing before that.
            /// </summary>
            protected IDbTransaction m_trans = null;

            public AdoNetConnectionItem(IDbConnection c)
                  : base(c, 1)
            {
            }


            /// <summary>
            /// Each item wraps a single live connection with a cost of one, and items are never
            /// cached.
            /// </summary>
            public override bool isCacheable
            {
                  get { return false; }
            }

            public override void forceClose()
            {
                  ((IDbConnection)Connection).Close();
                  ((IDbConnection)Connection).Dispose();
            }

            public override void refresh()
            {
                  // nothing to refresh
            }

            public override void beginTrans()
            {
                  // Uses the ReadCommitted isolation level; the connection must already be open.
                  m_trans = ((IDbConnection)Connection).BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            }

            public override void rollback()
            {
                  if (m_trans != null)
                        m_trans.Rollback();
            }

            public override void commit()
            {
                  if (m_trans != null)
                  {
                        m_trans.Commit();
                        m_trans = null;
                  }
            }

            public override object ConnectionTrans
            {
                  get { return m_trans; }
            }
      }
}
