/*
 * Call outcomes: a primary result and exception, indexed ones, a result count, and an XML
 * rendering.
 */
using System;

namespace Swaf
{
    public interface IResults
    {
        object CallResults { get; }
        object getCallResults(int index);
        Exception ExceptionInfo { get; }
        Exception getExceptionInfo(int index);
        int numberOfResults { get; }

        string getXml();
    }
}
