using System;
using System.Xml;
using System.Collections;


using Swaf.Container;
using Swaf.DataAccess;
using System.Runtime.Remoting;


namespace Swaf.BizRule
{
    /// <summary>
    /// This is a rule context that is a very simple storage mechanism for rule context.
    /// If something tries to store an object and the name that it should be know by in the
    /// context then it is stored, otherwise, if there is a parent context that already has
    /// contain the name, then the parent code is called. Otherwise the inserted value is
    /// inserted here.
    /// </summary>
    public class BasicRuleContext : MarshalByRefObject, IRuleContext
    {
        //A name/value pair storage area
        protected FlexiMap m_contextStorage = new FlexiMap();
        //Keep track of the application that the context runs in
        protected IApplication m_app;
        //Keep track of the parent context this context was created from.
        protected IRuleContext m_parent;

        /// <summary>
        /// Create the context.
        /// </summary>
        /// <param name="app">the application that this context is running under.</param>
        public BasicRuleContext(IApplication app)
        {
            m_app = app;
        }

        /// <summary>
        /// Create the context.
        /// </summary>
        /// <param name="app">the application that this context is running under.</param>
        /// <param name="parent">the parent context that this context was created from.</param>
        public BasicRuleContext(IApplication app, IRuleContext parent)
            : this(app)
        {
            m_parent = parent;
        }

        // Per IRuleContext, default implementation of 'RuleGroup' is null.
        public virtual IRuleGroup RuleGroup
        {
            get { return null;}
        }
               
        /// <summary> The application this context is running with.</summary>
        public virtual IApplication App
        {
            get { return m_app; }
        }

        /// <summary> The parent context this context was created from.</summary>
        public virtual IRuleContext ParentContext
        {
            get { return m_parent; }
        }

        /// <summary>Is this a get rule context ?</summary>
        public bool isGetOnly {
            get { return false ; }
        }

        /// <summary>Get the current transaction object.</summary>
        public ITransaction CurrentTransaction
        {
            get
            {
                ITransaction t ;
                IRunningRule rule = ((IRuleManagerEx)Application.currentApp.ruleMgr).CurrentThreadRunningRule;
                t = rule == null ? null : (ITransaction)rule["_transaction:" + rule.UniqueId.ToString()];
                return t;
            }
        }

        /// <summary>Provide ability to vote commit w/o saying OK to the txn object</summary>
        public void voteCommit ()
        {
            ITransaction txn = CurrentTransaction;
            if (txn != null)
                txn.voteCommit ();
        }

        /// <summary>Provide ability to vote rollback w/o saying OK to the txn object</summary>
        public void voteRollback ()
        {
            ITransaction txn = CurrentTransaction;
            if (txn != null)
                txn.voteRollBack ();
        }

        /// <summary>Create a sub context.
        /// <para>Create a context that has a parent context.</para></summary>
        /// <returns>
        /// A sub context.
        /// </returns>
        public virtual IRuleContext createSubContext()
        {
            return new BasicRuleContext(m_app, this);
        }

        /// <summary>
        /// The context does not support xml serialization.
        /// </summary>
        public XmlSerializationSupport SerializationSupport
        {
            get
            {
                return XmlSerializationSupport.None;
            }
        }

        /// <summary>
        /// Fetches a value from the context's name value pair field.
        /// look in parent's  fields etc.
        /// </summary>
        /// <param name="nameAddress">The local or composite name of the name/value field to fetch.</param>
        /// <param name="oneArg">The additional parameter that was part of the name field.</param>
        /// <returns>The value that was stored under that name.</returns>
        public object get (string nameAddress, object oneArg) {

            return get (nameAddress, new object[] { oneArg});
        }

        /// <summary>
        /// Fetches a value from the context's name value pair field.
        /// look in parent's  fields etc.
        /// </summary>
        /// <param name="nameAddress">The name of the name/value field to fetch.</param>
        /// <returns>The value that was stored under that name.</returns>
        public object get(string nameAddress)
        {
            return get(nameAddress, new object[] { });
        }

        public object this[string nameAddress]
        {
            get { return get(nameAddress); }
            set { put(nameAddress, value); }
        }

        /// <summary>
        /// Wrap the call to get the value from the context
        /// If the context does not contain the value then call the parent and
        /// return that value instead.
        /// </summary>
        /// <remarks>
        /// Dummy info args isn't part of the signature, but is required by the variety of readers/
        /// writers for bizobjorsysvals and the xml implenations of the get call.
        /// </remarks>
        /// <param name="nameAddress">The key+index info of the value you want.</param>
        /// <param name="infoArgs">dummy arguement required as part of the readers/writers.</param>
        /// <returns>
        /// The value for the arguement or null if nothing is there.
        /// </returns>
        public object get(string nameAddress, params object[] infoArgs)
        {
            string firstAddressElem = NameAddress.getFirstAddress(nameAddress);

            // If we contain this field, give it back
            if( m_contextStorage.containsField(firstAddressElem) )
                return m_contextStorage.get (nameAddress, infoArgs);

            // Otherwise, call back to parent
            if (m_parent != null)
                return m_parent.get(nameAddress, infoArgs);
            else
                return null;	// null == "global" context, which we don't have...	
        }

        /// <summary>
        /// Is name an used name in this context??
        /// </summary>
        /// <remarks>
        /// Hierarchial - sees if this context or any parent context contains the name
        /// being interrogated.
        /// </remarks>
        /// <param name="name">The key of the nameval. </param>
        /// <returns>true if the name is already there, false if not.</returns>
        public bool containsField(string name)
        {
            if( m_contextStorage.containsField(name) )
                return true;
            return parentContainsField(name);
        }

        /// <summary>
        /// Put a value into the name value pair storage area.
        /// </summary>
        /// <remarks>
        /// First, look in parent contexts to see if they have that field.
        /// Second, if not, look here and if already there, then insert here.
        /// Otherwise we create a new field here.
        /// </remarks>
        /// <param name="nameAddress">The name of the value to put into the storage area.</param>
        /// <param name="val">The value itself.</param>
        /// <param name="extraInfo">A dummey paramater used in certain put calls to futher
        /// qualify the name.  This is actully used to pass the "remove" operation from BizObjSorter
        /// and BizObjFilterer.</param>
        public void put(string nameAddress, object val, object extraInfo) {

            if (parentContainsField(NameAddress.getFirstAddress (nameAddress)))
                ((INameAddressSupport) m_parent).put(nameAddress, val, extraInfo) ;
            else {
                // Do Everything in the context except "remove" operation.
                if (extraInfo != null &&
                    NameAddress.isSingleAddress (nameAddress) &&
                    (extraInfo is string) &&
                    string.Compare((string)extraInfo, "remove", true)==0)
                         m_contextStorage.remove (nameAddress);
                else
                    m_contextStorage.put(nameAddress, val, extraInfo);
            }
        }

        /// <summary>
        /// Put a value into the parent context that has the field, or into this context.
        /// </summary>
        /// <param name="nameAddress">The name of the value to put into the storage area.</param>
        /// <param name="val">The value itself.</param>
        public void put(string nameAddress, object val)
        {
            if (parentContainsField(NameAddress.getFirstAddress(nameAddress)))
                ((INameAddressSupport)m_parent).put (nameAddress, val);
            else
                m_contextStorage.put(nameAddress, val);
        }

        /// <summary>Return context definition as xml.</summary>
        /// <returns>An xml element that has the contexts field map.</returns>
        public string getXml(string options) {
            return Xml;
        }

        /// <summary>
        /// Placeholder xml for the context.
        /// </summary>
        public string Xml
        {
            get { return "<RuleContext>Not Implemented Yet. TBD.</RuleContext>"; }
        }

        /// <summary>See if the parent context contains field.</summary>
        /// <param name="nameAddress">The name to find in parents.</param>
        /// <returns>true if some parent has the field.</returns>
        private bool parentContainsField (string nameAddress)
        {
            if (m_parent == null)
                return false ;
            
            return m_parent.containsField (nameAddress) ;
        }

        /// <summary>
        /// Not implemented yet
        /// </summary>
        /// <returns></returns>
        public System.Collections.IEnumerator GetEnumerator() {
            return null;
        }
    }
}
