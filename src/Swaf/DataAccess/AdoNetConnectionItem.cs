/*
 * Adapts an ADO.NET connection to the base connection item. Transactions go through one stored
 * transaction object that is begun at read-committed isolation, and forceClose closes and then
 * disposes the connection.
 */
using System.Data;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Wraps an ADO.NET connection for a catalog item.
	/// </summary>
	public class AdoNetConnectionItem : BasicConnectionItem
	{
		protected IDbTransaction m_trans = null;

		/// <summary>
		/// Starts with a reference count of 1, so one release drops it to zero and closes the
		/// connection unless it is held.
		/// </summary>
		public AdoNetConnectionItem( IDbConnection c ) : base( c, 1 ) {}

		public override void forceClose()
		{
			((IDbConnection)this.Connection).Close();
			((IDbConnection)this.Connection).Dispose();
		}

		public override void beginTrans()
		{
			m_trans = ((IDbConnection)this.Connection).BeginTransaction( IsolationLevel.ReadCommitted );
		}

		public override void rollback()
		{
			if ( m_trans != null )
				m_trans.Rollback();
		}

		public override void commit()
		{
			if ( m_trans != null )
			{
				m_trans.Commit();
				// Clearing the field makes ConnectionTrans return null after a commit; rollback
				// leaves it set.
				m_trans = null;
			}
		}

		public override object ConnectionTrans
		{
			get
			{
				return m_trans;
			}
		}

		public override bool isCacheable
		{
			get
			{
				return false;
			}
		}

		public override void refresh()
		{
		}

	}
}
