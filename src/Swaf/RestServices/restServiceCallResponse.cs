/*
 * Carries the outcome of a REST service call: a Result code, either a reply object or the
 * exception it failed with, and whether output may be wrapped. Every constructor chains to the
 * three-argument one, so the defaults are success and wrapping allowed.
 */
using System;


namespace Swaf.RestServices
{
    public class RestServiceCallResponse
    {
        public enum Result
        {
            success,
            securityFailure,
            generalFailure,
            unknownService,
        }

        public RestServiceCallResponse(object reply) : this (reply, Result.success)
        {
        }

        public RestServiceCallResponse(object reply, Result callResult) : this (reply, callResult, true)
        {

        }

        protected Result m_callResult = Result.generalFailure;
        protected object m_reply = null;
        protected Exception m_failureException = null;
        protected bool m_allowWrapped = true;
        public TimeSpan MaxAge = TimeSpan.MinValue;
        public bool IsJsonString = false;

        public RestServiceCallResponse(object reply, Result callResult, bool allowWrapped)
        {
            m_callResult = callResult; 
            // An Exception passed as the reply is stored only as the failure, so getReply returns
            // null and getException returns it. Any other reply, including null, leaves
            // getException null.
            if (reply is Exception)
                m_failureException = (Exception) reply;
            else
                m_reply = reply;

            m_allowWrapped = allowWrapped;
        }

        public Result getCallResult()
        {
            return m_callResult;
        }

        public object getReply()
        {
            return m_reply;
        }

        public Exception getException()
        {
            return m_failureException;
        }

        public bool allowWrappedOutput()
        {
            return m_allowWrapped;
        }


    }
}
