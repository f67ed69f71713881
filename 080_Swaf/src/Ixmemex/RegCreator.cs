/*
 * WebRequest.Create calls this for registered prefixes; each URI gets a new ResWebRequest.
 */
using System;
using System.Net;

namespace Ixmemex
{
	class RegCreator : IWebRequestCreate
	{
	  #region IWebRequestCreate Members

	  public WebRequest Create(Uri uri)
		{
		  return new ResWebRequest(uri);
		}

	  #endregion
	}

}
