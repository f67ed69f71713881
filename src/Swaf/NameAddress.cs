/*
 * Splits dot-separated addresses into segments; for "a.b.c" the first address is "a", the
 * remaining address "b.c", all but the last "a.b", and the last "c".
 */
using System;


namespace Swaf{
///<summary>
/// Defines a convenience class for parsing name address strings and getting information
///  about them.
/// </summary>
public class NameAddress
{
    protected static char addressSeperator = '.';

	public static bool isSingleAddress(string name)
	{
		// A null name counts as a single address, consistent with getFirstAddress returning null
		// for it.
		if(name == null)
            return true;
		
        if(name.IndexOf(addressSeperator) != -1)
        {
			return false;
		}
        return true;
	}
	public static string getFirstAddress(string name)
	{
		if(name == null)
            return null;
        
        int index = name.IndexOf(addressSeperator);
		if(index != -1)
		{
			return name.Substring(0, index);
		}
		return name;
	}
	
	public static string getRemainingAddress(string name)
	{
		int index = name.IndexOf(addressSeperator);
		if(index != -1)
		{
			return name.Substring(index + 1);
		}
		// Without a dot there is no remainder, so null is returned; getAllButLast does the same,
		// while getLastAddress returns the whole name.
		return null;						   
	}
	
	public static string getAllButLast(string name)
	{
		int index = name.LastIndexOf(addressSeperator);
		if(index != -1)
		{
			return name.Substring(0, index);
		}
		return null;
	}
	public static string getLastAddress(string name)
	{
		int index = name.LastIndexOf(addressSeperator);
		if(index != -1)
		{
			return name.Substring(index + 1);
		}
		return name;
	}
    }
}
