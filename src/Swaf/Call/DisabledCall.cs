/*
 * An ICall that does no work: calling it or setting its parameter handling throws
 * ImplementationDisabledException, and its other properties return fixed empty, null, false or
 * default values.
 */
namespace Swaf.Call
{
	public class DisabledCall:ICall
	{
		public CallParamOption ParamHandling 
		{
			get{return CallParamOption.passedOnly;}
			set{throw new ImplementationDisabledException();}
		}
		public string Id{get{return "";}}
		public string Method {get{return "";}}
		public bool WorksWithMultiCall {get{return false;}}

		public object call(params object[] p)
		{
			throw new ImplementationDisabledException();
		}
		public object[] CallParams {
			get{return null;}
			set{}
		}
		public CallDistanceType CallDistance {get{return CallDistanceType.unknown;}}
	}
}
