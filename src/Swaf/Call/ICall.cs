namespace Swaf.Call
{
    /// <summary>
    /// A reusable call target with stored parameters.
    /// </summary>
    public interface ICall
    {
        /// <summary>
        /// Identifies the call.
        /// </summary>
        string Id { get; }

        CallParamOption ParamHandling { get; set; }

        ///<summary>Gets a value indicating if the recipient of this call supports calling for multiple objects.</summary>
        bool WorksWithMultiCall { get; }

        /// <summary>
        /// The stored parameters, merged according to ParamHandling.
        /// </summary>
        object[] CallParams { get; set; }

        /// <summary>
        /// How far away the call runs.
        /// </summary>
        CallDistanceType CallDistance { get; }

        /// <summary>
        /// The method the call invokes.
        /// </summary>
        string Method { get; }

        /// <summary>
        /// Invokes the call with p, merged according to ParamHandling.
        /// </summary>
        object call( params object[] p );
    }
}
