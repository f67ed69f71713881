/*
 * A callable target with an id, stored parameters, a CallParamOption for parameter handling, a
 * call distance, and a call method that takes params.
 */
using Swaf.Container;

namespace Swaf.Call
{
	public enum CallParamOption {specifiedOnly, passedOnly, combine, overridable};

	/// <summary>
	/// Summary description for ICall.
	/// </summary>
	public interface ICall
	{
		string Id {get;}
		CallParamOption ParamHandling {get;set;}
		bool WorksWithMultiCall { get;}
		object [] CallParams {get;set;}
		CallDistanceType CallDistance { get;}
		string Method { get;}
		object call(params object [] p);
	}
}
