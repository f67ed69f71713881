/*
 * Gives read and write access to an HTML input's string value.
 */
using System;

namespace Swaf.Gui.Browser
{

	public interface IHtmlInput
	{
		String Value{get;set;}
	}
}
