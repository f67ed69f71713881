/*
 * Turns the open data reader of an ADO.NET request into a result object, using a formatter created
 * from a name. It then closes the reader, copies output parameter values into the request's passed
 * items, and releases the connection. The release sits in a finally block, so it runs whether
 * formatting succeeds or fails. A subclass also hands the formatted list, together with the
 * request's passed info, to a list of further data requests.
 */
using System;
using System.Data;
using Swaf.Container;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Response from an ADO.NET data request that formats the results of the executed command.
	/// </summary>
	public class AdoNetDataResponse : IDataResponse
	{
		protected AdoNetDataRequestInfo m_req;
		protected string m_defaultFormatter;
		protected object formattedResults;
		protected string m_mergeListName;

		public AdoNetDataResponse(AdoNetDataRequestInfo req, string defaultFormatter)
		{
			m_req = req;
			m_defaultFormatter = defaultFormatter;
		}

		internal AdoNetDataRequestInfo RequestInfo
		{	get {return m_req;}	}

		public virtual IDataReader Reader
		{	get {return m_req.DataReader;}	}

		public object getPassedItem(string key)
		{	return m_req.getPassedItem(key);	}

		public void putPassedItem(string key, object val)
		{	m_req.putPassedItem(key, val);	}

		internal string MergeListName
		{	get {return m_mergeListName;}	}

		/// <summary>
		/// This overload releases the connection and returns null; the given formatter is not
		/// called.
		/// </summary>
		public virtual object formatResults(IDataFormatter format)
		{
			m_req.DbConnection.release();
			return null;
		}

		public virtual object formatResults()
		{
			object results = null;
			bool formatted = false;
			DateTime startTime = DateTime.Now;
			try
			{
				// With no formatter name nothing is formatted and null is returned, but the reader
				// is still closed and output parameters are copied below.
				if (m_defaultFormatter != null && m_defaultFormatter.Length > 0)
				{
					IDataFormatter formatter = getFormatter(m_defaultFormatter);
					if (formatter == null)
					{
						// The DataResponseFormatException thrown here is caught just below and
						// wrapped in a DataAccessException.
						m_req.DbConnection.release();
						throw new DataResponseFormatException(m_defaultFormatter);
					}

					long startTicks = Environment.TickCount;
					results = formatter.format();
					if (formatter is AdoNetBizObjFormatter)
						m_mergeListName = ((AdoNetBizObjFormatter) formatter).MergeListName;

					long elapsed = Environment.TickCount - startTicks;
					// TickCount is in milliseconds, and the threshold must be stored in
					// application data as an int or the cast throws. For example, a 250 ms
					// threshold logs any formatting that takes 250 ms or more, showing at most the
					// first 64 characters of the command.
					if (elapsed >= (int) ((INameAddressSupport) Swaf.Application.currentApp.appData).get("LongRunningQueryThreshold-Log"))
					{
						int cmdLength = m_req.DbCommand.CommandText.Length;
						Swaf.Application.currentApp.Log.println(
							"Formatting for Data Access Request {0} on thread {1} took {2} milliseconds to execute.",
							m_req.DbCommand.CommandText.Substring(0, cmdLength < 64 ? cmdLength : 64) + "...",
							AppDomain.GetCurrentThreadId(), elapsed);
					}
				}
				// Marks success so the cleanup below knows whether its own errors may be thrown.
				formatted = true;
			}
			catch (Exception e)
			{
				Swaf.Cmn.PerfMon.incrementCounter("DataAccessFormatExceptions");
				throw new DataAccessException(
					string.Format("Exception formatting results for the {0} formatter.", m_defaultFormatter), e);
			}
			finally
			{
				try
				{
					m_req.DataReader.Close();
					populateOutParams();
				}
				catch (Exception)
				{
					// After a successful format a cleanup failure is rethrown; after a failed one
					// it is swallowed, so the formatting exception reaches the caller.
					if (formatted)
						throw;
				}
				finally
				{
					// Runs on every path, after the attempt to close the reader and read output
					// parameters.
					m_req.DbConnection.release();
				}
			}

			// Recorded, as elapsed DateTime ticks, only when formatting and cleanup completed
			// without throwing.
			Swaf.Cmn.PerfMon.incrementCounter("AverageTimeToFormatData", DateTime.Now.Ticks - startTime.Ticks);
			return results;
		}

		protected IDataFormatter getFormatter(string formatter)
		{
			Swaf.IClassFactory factory = Swaf.Application.currentApp.factories["AdoNetFormatters"];
			// Builds the formatter from the m_defaultFormatter pattern with this response as its
			// single argument, so it can read the reader and passed items; a result that is not an
			// IDataFormatter comes back null.
			return factory.createFromPattern(m_defaultFormatter, new object[] {this}) as IDataFormatter;
		}

		private void populateOutParams()
		{
			IDbCommand cmd = m_req.DbCommand;
			foreach (Param param in m_req.SqlParams)
			{
				if (param.direction == ParameterDirection.Output || param.direction == ParameterDirection.InputOutput)
				{
					try
					{
						// Values are read by database parameter name and stored under the logical
						// parameter name, and only where the helper allows the mapping.
						if (m_req.ADONetHelper.allowParamOutputMapping(cmd.Parameters, param.dbName))
							m_req.putPassedItem(param.name, m_req.ADONetHelper.getParamValue(cmd.Parameters, param.dbName));
					}
					catch (Exception e)
					{
						Swaf.Application.currentApp.Trace.write(Swaf.BaseException.ExceptionTraceLevel,
							"Unable to Add Out Param {0}.   was {1}.", param.name, e.ToString());
						throw new DataAccessException(
							string.Format("Unable to get output param {0} to sql statement{1}", param.name, m_req.DbCommand.CommandText), e);
					}
				}
			}
		}
	}

	public class MultiAdoNetDataResponse : AdoNetDataResponse
	{
		protected System.Collections.IList m_extendedDars;

		public MultiAdoNetDataResponse(AdoNetDataRequestInfo req, string defaultFormatter)
			: base(req, defaultFormatter)
		{
		}

		internal System.Collections.IList ExtendedDars
		{	set {m_extendedDars = value;}	}

		public override object formatResults()
		{
			object results = base.formatResults();
			if (m_extendedDars != null)
			{
				// MergeListName is set only by an AdoNetBizObjFormatter; otherwise the results go
				// under "groupList".
				string listName = MergeListName == null ? "groupList" : MergeListName;
				FlexiMap map = new FlexiMap();
				map[listName] = results;
				NameAddressStack stack = new NameAddressStack(new INameAddressSupport[] {map});
				// Passed info is pushed above the map of results, so each extended request sees
				// both through one stack.
				stack.push(m_req.PassedInfo);
				// Each extended request is triggered by a get with an empty name and the stack as
				// its sole argument, and its return value is discarded.
				foreach (INameAddressSupport dar in m_extendedDars)
					dar.get("", (object) stack);
			}
			return results;
		}

		public override IDataReader Reader
		{	get {return base.Reader;}	}
	}
}
