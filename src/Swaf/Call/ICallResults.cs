using System;

namespace Swaf.Call
{
    ///<summary>Results of a call along with the call that produced them.</summary>
    public interface ICallResults : IResults
    {
        /// <summary>
        /// The call that produced these results.
        /// </summary>
        ICall CallInfo { get; }

        /// <summary>
        /// Records either a value or an error.
        /// </summary>
        void setResults( object callResults, Exception err );
    }
}
