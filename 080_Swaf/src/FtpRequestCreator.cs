/*
 * Creates an FtpWebRequest for each Uri passed to Create.
 */
using System;
using System.Net;

namespace Swaf
{
	public class FtpRequestCreator : IWebRequestCreate
	{
		public FtpRequestCreator ()
		{
		}
		public WebRequest Create ( Uri Url )
		{
			return new FtpWebRequest ( Url );
		}
	}
}
