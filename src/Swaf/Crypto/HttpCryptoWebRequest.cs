/*
 * An empty WebRequest subclass that adds no members of its own.
 */
using System.Net;

namespace Swaf.Crypto
{
    public class HttpCryptoWebRequest : WebRequest {
        public HttpCryptoWebRequest() {
        }
    }
}
