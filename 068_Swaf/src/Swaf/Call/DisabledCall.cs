namespace Swaf.Call
{
	public class DisabledCall : ICall
      {
            public DisabledCall()
            {
            }

            #region ICall Members

            public CallParamOption  ParamHandling
            {
                  get { return CallParamOption.combine; }
                  set { throw new ImplementationDisabledException(); }
            }

            public string Id
            {
                  get { return ""; }

            }

            public string Method
            {
                  get {  return ""; }

            }

            public bool WorksWithMultiCall
            {
                  get { return false; }
            }

            public object call(params object[]  p)
            {
                  throw new ImplementationDisabledException();
            }

            public object[] CallParams
            {
                  get { return null;  }
                  // Writes are accepted and discarded, so a caller can set parameters without
                  // error before call throws.
                  set { }

            }
            #endregion

            #region IRuleCall Members


            public CallDistanceType CallDistance
            {
                  get { return CallDistanceType.local; }
            }

            #endregion
      }
}
