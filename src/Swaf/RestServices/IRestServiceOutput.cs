using System.Collections.Generic;

namespace Swaf.RestServices
{
    /// <summary>
    /// This interface is used by the RestServiceController to return the body of the response
    /// to the caller.  Whatever property is set to "xml" or "JSON" or whatever, that gets asked about the
    /// implementation of the selected formatter.
    /// </summary>
    public interface IRestServiceOutput
    {
        /// <summary>
        /// It's up to the implementor of this interface to translate the decorators present and the response
        /// from the handler into the actual output.  Return null if you don't wish to return any content
        /// and instead modify the RestServiceCallResponse to indicate an alternate status code.
        /// </summary>
        /// <param name="decorators">List of Decorators which indicate what content to send back, etc.</param>
        /// <param name="req">The full object that represents all aspects of the request</param>
        /// <param name="rsp">The response that the handler came back with</param>
        /// <returns>The entity body of the response</returns>
        string getEntity(List<IRestServiceDecorator> decorators, RestServiceCallRequest req, RestServiceCallResponse rsp);

        /// <summary>
        /// This could be XML or JSON or plain-text, etc.
        /// </summary>
        /// <returns>The mime type of the output returned from getEntity()</returns>
        string getOutputMimeType();

    }
}
