namespace Swaf {
    using System;
    using System.Text;
    using Swaf.Call;
    using Swaf.Resource;
    
    // This class allows for the results to hold the original call.
    // The downside is that the original call might hold statewhich must be marhsalled along with the
    // call results.
    /// <summary>
    /// A class to accept the results of a rule.
    /// Warning. contained call go over the wire via Remoting
    /// </summary>
    public class SingleCallAndResult : MarshalByRefObject, ICallResults, IResults {
        
        #region IResults Interface

        public int numberOfResults {
            get { return 1 ; }
        }
            
        /// <summary>
        /// If one wants more than the assigned data members, it is relegated to a Topic Only.
        /// This sort of object is not intented for that sort of manipulation 
        /// but rather is meant to be a specific package of rule  results and error conditions.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public System.Exception getExceptionInfo (int index) {
            // There is only one result, so index is ignored.
            return m_callException;
        }

        
        /// <summary>
        /// If one wants more than the assigned data members, it is relegated to a Topic Only.
        /// This sort of object is not intented for that sort of manipulation 
        /// but rather is meant to be a specific package of rule  results and error conditions.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public  object getCallResults(int index) {
            return m_callResults;
        }
        
        #endregion
            
        #region Constructors

        public SingleCallAndResult(ICall call) {
            m_call = call;
        }
   
        public SingleCallAndResult(object callResults, Exception err) { 
            setResults(callResults,err);
        }
        
        #endregion

        #region setup, seutp2

        public void setResults(object callResults, Exception err) {
            m_callResults = callResults;
            m_callException = err;
        }

        /// <summary>
        /// Setting this to null frees the live call after execution, so the call is not marshalled
        /// with the results.
        /// </summary>
        public void setCallInfo( ICall call) { // Used for disposing live SWAFProcedureCalls.
            m_call = call ;
        }
        #endregion
        
        #region getters
        public ICall CallInfo { get { return m_call ; }}
        
        public object CallResults { get { return m_callResults;}}
        
        public Exception ExceptionInfo { 
            get { return m_callException;}}
        #endregion
        
        #region member variables
        protected ICall m_call;
        protected object m_callResults ;
        protected Exception m_callException;
        
        protected static int s_initialBuffSize = 512 ;
        public string getXml() {
            IResourceManager rbmgr = Swaf.Application.currentApp.resMgr ;
            StringBuilder sb = new StringBuilder(s_initialBuffSize) ;

            sb.Append("<RuleCallResults>\n");
            // A non-null result is written in place of any exception, so when both are set the
            // exception is left out.
            if ( CallResults != null ) {
                SerializationInfo info = Swaf.Serialization.serialize(CallResults);
                sb.Append("<CallResult type='").Append(info.TypeName).Append("'>");
                sb.Append(rbmgr.fixupForXml(info.SerialObject));
                sb.Append("</CallResult>\n") ;
            } else if (ExceptionInfo != null) {
                sb.Append("<Exception>\n")
                .Append(rbmgr.fixupForXml(ExceptionInfo.ToString()))
                .Append("</Exception>\n") ;
            }
            sb.Append("</RuleCallResults>\n") ;
            return sb.ToString();
        }
        protected static string s_baseXmlFormat = "<RuleCallResults>{0}</RuleCallResults>" ;
        protected static string s_baseResultXmlFormat = "<CallResults>{0}</CallResults>" ;
        protected static string s_baseExceptionXmlFormat = "<Exception>{0}</Exception>" ;
        #endregion
    }
}
