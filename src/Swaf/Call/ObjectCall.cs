/*
 * Wraps a DynamicCall target so that configured calls can invoke a method on a class instance or
 * on a supplied object. Each constructor fills the base call settings and then builds m_call from
 * XML, an existing instance, a business object or an explicit class and method name. The call
 * method then hands the arguments chosen by calcCallParams to that target.
 */
using System;
using System.Xml;
using Swaf.BizObj;
using Swaf.Container;


namespace Swaf.Call
{
    public class ObjectCall : BaseCall
    {
        /// <summary>
        /// The target that call invokes. Every constructor assigns it, and CallObject can replace
        /// it later.
        /// </summary>
        protected DynamicCall m_call;

        public ObjectCall(string id, XmlElement initInfo) : base(id, initInfo)
        {
            // A <ConstructorParams> element builds the target with those parameters. Otherwise the
            // class is created with no constructor arguments.
            XmlElement constructorInfo = (XmlElement)initInfo.SelectSingleNode("ConstructorParams");
            if (constructorInfo != null)
                m_call = new DynamicCall(
                    m_className,
                    m_methodName,
                    constructorInfo.SelectNodes("Param"));
            else
            {
                try
                {
                    m_call = new DynamicCall(m_className, m_methodName);
                }
                catch (System.Exception e)
                {
                    // Only the parameterless path wraps creation errors. Failures with constructor
                    // parameters propagate unchanged.
                    throw new CallException(string.Format("Unable to create instance of class: {0}", m_className), e);
                }
            }
        }

        public ObjectCall(object onThis, string id, XmlElement initInfo) : base(id, initInfo)
        {
            // Debug.Assert only runs in debug builds. In a release build, a null onThis fails on
            // the next line with a NullReferenceException.
            System.Diagnostics.Debug.Assert(onThis != null);
            // The class name comes from the instance, replacing any "name" attribute read by the
            // base constructor.
            m_className = onThis.GetType().FullName;
            try
            {
                m_call = new DynamicCall(onThis, m_methodName);
            }
            catch (System.Exception e)
            {
                throw new CallException(string.Format("Unable to create instance of class: {0}", m_className), e);
            }
        }

        /// <summary>
        /// Reads the "Id", "name" and "methodName" fields and passes an empty parameter array, so
        /// call() with no arguments invokes the method with no arguments.
        /// </summary>
        public ObjectCall(IBizObj callDef)
            : this((string)((INameAddressSupport)callDef).get("Id"), (string)((INameAddressSupport)callDef).get("name"), (string)((INameAddressSupport)callDef).get("methodName"), new object[0])
		{
        }

        /// <summary>
        /// The base receives "" as the class name, which the next line replaces with the instance's
        /// type name. The base constructor leaves the id unset.
        /// </summary>
        public ObjectCall(object onThis, string method, params object[] p) : base("", method, p)
        {
            System.Diagnostics.Debug.Assert(onThis != null);
            m_className = onThis.GetType().FullName;
            m_call = new DynamicCall(onThis, method);
        }

        public ObjectCall(string id, string className, string methodName, params object[] p) : base(id, methodName, p)
        {
            System.Diagnostics.Debug.Assert(className != null);
            m_className = className;
            m_call = new DynamicCall(className, methodName);
        }

        public override object call(params object[] p)
        {
            System.Diagnostics.Debug.Assert(m_call != null, "m_call should never be null");

            // Arguments are first filtered through calcCallParams.
            return m_call.call(this.calcCallParams(p));
        }

        /// <summary>
        /// Setting this to null makes the assert in call fail in debug builds.
        /// </summary>
        public DynamicCall CallObject
        {
            get { return m_call; }
            set { m_call = value; }
        }
    }
}
