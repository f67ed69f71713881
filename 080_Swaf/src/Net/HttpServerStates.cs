/*
 * Enumerates request parts from METHOD through BODY, plus OK, and response states whose values are
 * the HTTP status codes 200, 400 and 404.
 */
using System.Net.Sockets;
using System.Web;
using System.Security;




namespace Swaf.Net
{
    internal enum RState
    {
        METHOD,
        URL,
        URLPARM,
        URLVALUE,
        VERSION,
        HEADERKEY,
        HEADERVALUE,
        BODY,
        OK
    }

   internal enum RespState
    {
        OK = 200,
        BAD_REQUEST = 400,
        NOT_FOUND = 404
    }
}
