using System;
using System.Text;
using System.Text.RegularExpressions;
using Swaf.Container;

namespace Swaf.Messaging{public class BaseMessageResolver : IMessageResolver
{
    public virtual string format(string baseMessage, INameAddressSupport info)
		{
			if(info == null)
				return baseMessage;

			StringBuilder ret = new StringBuilder(baseMessage);
			// create a regex used for resolving embedded markers
		    // these are markers with form $({1+ {not-on }})$, for example $(title)$
		    Regex r = Application.currentApp.resMgr.knownGoodPattern("$({1+ {not-oneof $}})$");
		    object val = null;
		    int input_offset = 0;
		    Match m;
		    // Matching restarts from input_offset, so replacement text is never rescanned. A value
		    // that contains a marker is inserted literally.
		    while((m = r.Match(ret.ToString(input_offset, ret.Length - input_offset))).Success)
		    {
		        try 
		        {
		            val = info.get(m.Groups[1].Value);
		            if(val != null)
		            {
		                ret.Remove(input_offset + m.Index, m.Length);
		                ret.Insert(input_offset + m.Index, val.ToString());
		                // For example, with offset 0, "x $(t)$" and t="ab", the new offset is
		                // 2+2=4, which is just past the inserted text.
		                input_offset += m.Index + val.ToString().Length;
		            }
		            else
		            {
                        // When a key has no value, its marker stays in the text and scanning moves
                        // past the "$(" so later markers can still match.
                        input_offset += m.Groups[1].Index; // advance so different things outside the search area can match
                    }
		        }
		        catch(Exception e)
		        {
		            throw new MessageResolverException("Unable to resolve embedded macros in message.", e);
		        }
		    }
		    return ret.ToString();   
		}
}
}
