namespace Swaf.Container
{
	using System;
	using System.Collections;
	using Swaf.BizObj;

	/// <summary>
	/// The DateFormattingNode is a helper class that is used by the xml
	/// serialization system.  This class presents a simple INameAddress
	/// intefrace to collect information when serializing a IBizObject to xml
	/// or deserializing a IBizObject from this representation.
	/// </summary>
	[Serializable]
	public class DateFormattingNode : INameAddressSupport
	{
		protected DateTime m_innerVal;

		public DateFormattingNode()
		{
		}
		public DateFormattingNode( DateTime d )
		{
			m_innerVal = d;
		}
		public DateFormattingNode( DateFormattingNode c )
		{
			m_innerVal = c.m_innerVal;
		}

		public DateFormattingNode( string v )
		{
			// Goes through put, so an empty string stores the current time.
			put( "", v );
		}

		// since @formatInfo will never get into the child tag, then we can put it on the get method
		public static string FormatDate( DateTime date, string format, bool useUserTimeZone )
		{
			TimeZoneInfo tzi = null;
			// The date is treated as UTC and converted only when the principal has a time zone
			// setting with a non-empty id.
			if ( useUserTimeZone &&
				Application.currentApp.securityMgr.currentPrincipal.additionalInfo != null &&
				Application.currentApp.securityMgr.currentPrincipal.additionalInfo.containsField( "settings.defaultTimeZone" ) )
			{
				IBizObj tz = Application.currentApp.securityMgr.currentPrincipal.additionalInfo.get( "settings.defaultTimeZone" ) as IBizObj;
				if ( tz != null && ! Cmn.IsEmpty( ((INameAddressSupport)tz).get( "id" ) ) )
				{
					tzi = TimeZoneInfo.FindSystemTimeZoneById( (string)((INameAddressSupport)tz).get( "id" ) );
					date = TimeZoneInfo.ConvertTimeFromUtc( date, tzi );
				}
			}
			if( Cmn.IsEmpty( format ) )
				return date.ToString();
			// "Today" is taken in the same zone as the date so the comparison matches the user's
			// calendar day.
			DateTime today = DateTime.UtcNow;
			if( tzi != null )
				today = TimeZoneInfo.ConvertTimeFromUtc( today, tzi );
			bool isEasyDateNoTime = string.Compare(format,"easyDateOnly" ,true) == 0;
			if( string.Compare(format,"easy" ,true) == 0 || isEasyDateNoTime )
			{
				if(date.Year == today.Year && date.Month == today.Month && date.Day == today.Day)
					format = "today, " + ( isEasyDateNoTime ? "" : date.ToString( "h:mm tt" ) );
				else 
				{
					// Moving back one day keeps year and month rollover correct, e.g. Jan 1
					// becomes Dec 31 of the previous year.
					today = today.AddDays(-1);
					if(date.Year == today.Year && date.Month == today.Month && date.Day == today.Day)
						format = "yesterday, " + ( isEasyDateNoTime ? "" : date.ToString( "h:mm tt" ) );
					else if ( isEasyDateNoTime ) 
						format =  date.ToString( "MMM d, yy" );
					else
						format = date.ToString( "MMM d, yy -h:mm tt" ); 
				}
				return format;
			}
			// Resolve the format in the global namespace only
			format = Application.globalApp.resMgr.resolve( format );
			return date.ToString( format );
		}

		public object get( string name )
		{
			// A null name gives the raw DateTime, an empty name the node itself, and any other
			// name is used as a format.
			if(name == null)
				return m_innerVal;
			else if( name.Length == 0 )
				return this;
			else
				return FormatDate( m_innerVal, name, true );
		}
		public object get( string name,object oneArg)
		{
			return get(name);
		}

		public object get( string name, params object[] p )
		{
			return get( name );
		}

		public void put( string name, object newValue )
		{
			// An empty value sets the current time in UTC.
			if( Cmn.IsEmpty( newValue ) )
				m_innerVal = DateTime.UtcNow;
			else if( newValue is DateTime )
				m_innerVal = (DateTime)newValue;
			else
			{
				string val = newValue.ToString();
				m_innerVal = DateTime.Parse(val);
			}
		}

		public void put( string nameAddress, object val, object extraInfo )
		{
			put( nameAddress, val );
		}

		public bool isGetOnly
		{
			get{ return false; }
		}
		public XmlSerializationSupport SerializationSupport
		{
			get{ return XmlSerializationSupport.AsAttribute; }
		}
		public string Xml{ get{ return ""; } }
		public string getXml( string options ){ return this.Xml; }
		public bool containsField( string nameAddress )
		{
			// Always true, so every name is treated as a format.
			return true;
		}
		public IEnumerator GetEnumerator()
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
