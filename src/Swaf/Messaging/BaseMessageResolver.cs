using System;
using System.Text;
using System.Text.RegularExpressions;

using Swaf.Container;

namespace Swaf.Messaging
{
	/// <summary>
	/// A message resolver that takes a format of $( message field name )$ tags in a message resource.
	/// </summary>
	public class BaseMessageResolver : IMessageResolver
	{
		/// <summary>
		/// Formats the contents of a retrieved baseMessage using the FlexiMap info mapped set of data.
		/// Supports embedding other references from the info map in the basemessage.
		/// </summary>
		/// <param name="baseMessage"></param>
		/// <param name="info"></param>
		/// <returns></returns>
		public virtual string format( string baseMessage, INameAddressSupport info )
		{
			if ( info == null )
			{
				return baseMessage;
			}
			else
			{
				StringBuilder sb = new StringBuilder( baseMessage );

				// The first group of the pattern holds the field name between the $( and )$
				// markers.
				Regex embedded = Application.currentApp.resMgr.knownGoodPattern( "$({1+ {not-oneof $}})$" );

				Object subVal = null;
			
				int startOffset = 0;

				Match m;
				// The search restarts after the text just inserted, so a substituted value is
				// never scanned for more markers.
				while ( ( m = embedded.Match( sb.ToString( startOffset, sb.Length - startOffset ) ) ).Success )
				{
					try
					{
						subVal = info.get( m.Groups[1].Value );
                        if (subVal != null)
						{
							sb.Remove( startOffset + m.Index, m.Length );
							sb.Insert( startOffset + m.Index, subVal.ToString() );
							startOffset += m.Index + subVal.ToString().Length;
						}

						else
							startOffset += m.Groups[1].Index;
					}

					catch ( Exception ex )
					{
						// Exceptions from the lookup are wrapped, so callers only see
						// MessageResolverException.
						throw new MessageResolverException( "Unable to resolve embedded macros in message.", ex );
					}
				}

				return sb.ToString();
			}
		}
	}
}
