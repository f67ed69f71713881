/*
 * A WebRequest subclass that adds only a public parameterless constructor.
 */
using System.Net;

namespace Swaf.Crypto
{
      public class HttpCryptoWebRequest : WebRequest
      {

            public HttpCryptoWebRequest()
            {
            }


      }
}
