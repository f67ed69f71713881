using System.Collections.Generic;

namespace Swaf.RestServices
{
    /// <summary>
    /// A REST service call as the handlers see it: the path segments after the service name
    /// (ListedParams) and the query string values (NamedParams).
    /// </summary>
    public class RestServiceCallRequest
    {
        public RestServiceCallRequest(List<string> listedParams, Dictionary<string, string> namedParams)
        {
            ListedParams = listedParams;
            NamedParams = namedParams;
        }

        public List<string> ListedParams;
        public Dictionary<string, string> NamedParams;
    }
}
