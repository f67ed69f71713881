using System;
using System.Collections;
using System.Xml;

namespace Swaf.Call
{
	/// <summary>
	/// This class makes a broadcast call to a group of sub calls.
	/// </summary>
	public class BroadcastCall : BaseCompositeCall
	{
		public BroadcastCall( string id, System.Xml.XmlElement initInfo ) : base( id, initInfo )
		{
		}

		/// <summary>
		/// Returns one entry per enabled sub call in list order, holding its result or its
		/// exception; disabled calls add no entry.
		/// </summary>
		public override object call( params object[ ] p )
		{
			bool fAllSuccess = true;
			IList results = new ArrayList();

			//Lazy evaluage internal calls...
			loadInternalListIfEmpty();

			//Do sub calls...
			if ( m_internalCalls.Count != 0 )
			{
				try
				{
					Exception exRet = null;
					foreach( Call.BaseCompositeCall.internalCallMember call in m_internalCalls )
					{
						if ( call.enabled )
						{
							bool success = false;
							object obj = call.makeCall( ref success, ref exRet, p );
							if ( exRet != null )
							{
								results.Add( exRet );
							}
							else
							{
								results.Add( obj );
							}

							fAllSuccess = fAllSuccess ? success : false;
						}
					}
				}
				catch ( Exception ex )
				{
					// An exception escaping the loop stops the remaining calls and becomes the
					// last entry.
					results.Add( ex );
				}
			}

			//Return...
			return results;
		}
	}
}
