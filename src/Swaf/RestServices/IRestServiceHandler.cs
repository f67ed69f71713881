namespace Swaf.RestServices
{
    /// <summary>
    /// This interface should be implemented in order to service REST service requests.
    /// </summary>
    public interface IRestServiceHandler
    {
        /// <summary>
        /// When this method is called, the handler should translate the incoming Rest Service
        /// request into a response.  Upon an authentication failure, set the httpStatusCode on
        /// the response to 401 and return the response without a body.  The response body should
        /// be populated by the controller using the result to get the appropriate output generator
        /// and call getEntity() on that generator based upon which action was requested by the
        /// caller.
        /// </summary>
        /// <param name="req">The full object that represents all aspects of the request</param>
        /// <returns>A fully populated response object that the controller will use to generate </returns>
        RestServiceCallResponse getResponse(RestServiceCallRequest req);

    }
}
