/*
 * Bundles what a response needs after a request has run: the connection item, command, open
 * reader, caller's data, parameter definitions, field mappings and helper. AdoNetDataRequest
 * creates it on the reader path and passes it to the response constructor, so values can be read
 * from and written back into the caller's data.
 */
using System.Collections;
using System.Data;
using Alronex.Caching;
using Alronex.Container;
namespace Alronex.DataAccess
{
	public class AdoNetDataRequestInfo
	{
		static protected IDictionary s_emptyFieldMapping = new Hashtable();
		protected IConnectionItem m_db;
		protected IDataReader m_reader;
		protected INameAddressSupport m_passedInfo;
		protected IDbCommand m_cmd;
		protected IList m_sqlParams;
		protected IAdoNetHelper m_helper;
		protected IDictionary m_fieldMappings;
		
		public AdoNetDataRequestInfo(IConnectionItem db, IDbCommand cmd, IDataReader reader, INameAddressSupport passedInfo, IList sqlParams, IDictionary fieldMappings, IAdoNetHelper helper)
		{
			m_db = db;
			m_cmd = cmd;
			m_reader = reader;
			m_passedInfo = passedInfo;
			m_sqlParams = sqlParams;
			m_fieldMappings = fieldMappings;
			m_helper = helper;
		}
		
		public IConnectionItem DbConnection
		{
			get
			{
				return m_db;
			}
		}

		public IDataReader DataReader
		{
			get
			{
				return m_reader;
			}
		}

		public IDbCommand DbCommand
		{
			get
			{
				return m_cmd;
			}
		}
		
		public IList SqlParams
		{
			get
			{
				return m_sqlParams;
			}
		}
		
		public IDictionary FieldMappings
		{
			get
			{
				// Requests without mappings all get one shared static empty table, so the result
				// must be treated as read-only; a write would affect every such request.
				if (m_fieldMappings == null)
				{
					return s_emptyFieldMapping;
				}
				return m_fieldMappings;
			}
		}

		public IAdoNetHelper ADONetHelper
		{
			get
			{
				return m_helper;
			}
		}

		public object getPassedItem(string key)
		{
			return m_passedInfo.@get(key);
		}

		public void putPassedItem(string key, object val)
		{
			 m_passedInfo.put(key, val);
		}

		public INameAddressSupport PassedInfo
		{
			get
			{
				return m_passedInfo;
			}
		}
	}
}
