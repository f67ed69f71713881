/*
 * Manages the business-object (BizObj) type definitions and field validator prototypes built from
 * configuration, and creates objects, lists and sources from them. registerForConfig marks startup
 * and registers nested handlers that fill the state while the config is read. BusinessObject
 * elements define or inject types and store the type name in the shared context; nested Field and
 * Method handlers read that name. Forward references to types not yet defined are recorded and
 * resolved as those types complete. checkConfigStatus ends startup, throws if any reference is
 * still unresolved, and switches lookups from the startup map to the runtime map.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Alronex;
using Alronex.Container;
using Alronex.Script;
using Alronex.Call;
using Alronex.Config;
using Alronex.Logging;
using Alronex.BizObj.fieldValidator;


namespace Alronex.BizObj
{
	/// <summary>
	/// Type lookups go through BizObjDefinitions, which picks the startup or runtime map depending
	/// on the static startup flag, so every definition method depends on registerForConfig and
	/// checkConfigStatus being called in that order.
	/// </summary>
	public class BizObjManager : MarshalByRefObject, IBizObjManager, IConfigPartner
	{
		protected const string BASE_BIZOBJ_NAME = "BizObj";

		/// <summary>
		/// Type names in the order they were stored by defineBizObjType; exposed read-only through
		/// Definitions.
		/// </summary>
		protected ArrayList  m_bizobjTypeNames = new ArrayList();
        protected Alronex.Container.IMap m_bizobjDefs;
        /// <summary>
        /// Used only while s_isStartup is true. On the first access after startup it is reused as
        /// the runtime map or copied into it, then set to null.
        /// </summary>
        protected Alronex.Container.IMap m_startUp_bizobjDefs;
        /// <summary>
        /// Validator prototypes in registration order. The order matters in parseValidators,
        /// because on equal match lengths a later prototype wins.
        /// </summary>
        protected IList m_validatorPrototypes = new ArrayList();

		/// <summary>
		/// Static, so the startup state is shared by every manager in the process. It is set in
		/// registerForConfig and cleared in checkConfigStatus.
		/// </summary>
		protected static bool s_isStartup = false;

		/// <summary>
		/// Shared sentinel returned by getIterator when no iterator set can be built. getIterator
		/// also compares against it by reference to detect a cache miss.
		/// </summary>
		protected static IBizObjIterator s_emptyIterator = new IteratorSet();

		private ScriptManager m_scripts;
		protected ICall m_dynamicBizObjRegister;

		/// <summary>
		/// Process-wide XML output settings. BizObjXmlOptionsConfigHandler overwrites them each
		/// time a BizObjXmlOptions element is processed.
		/// </summary>
		public static string NullValueIndicatorName = "~NULL";
		public static bool SuggestAttributesForXML = true;
		public static bool NullAsElementAttribute = false;
		public static bool XmlOutSetOnly = true;
		public static string BizObjCryptoKeyName = "";

		/// <summary>
		/// Matches list field types case-insensitively and captures the element type. For example,
		/// "list( Order )" gives group 1 "Order".
		/// </summary>
		protected static Regex s_bizObjListFieldPattern = new Regex (@"List\s*\((.+)\)", RegexOptions.IgnoreCase);
		protected Dictionary<string, IBizObjIterator> m_iterators;
		/// <summary>
		/// Collects forward references to types not defined yet during startup. Entries are
		/// resolved in bizobjDefinitionComplete, and any left over make checkConfigStatus throw.
		/// </summary>
		private UnknownReferences m_startupUnknownReferences = new UnknownReferences();

		protected class BizObjXmlOptionsConfigHandler : ConfigHandler
		{
			private BizObjManager m_mgr;
			public BizObjXmlOptionsConfigHandler (BizObjManager mgr) {m_mgr = mgr;}

			/// <summary>
			/// Each attribute falls back to its own default when absent. Boolean.Parse throws on
			/// any value other than true or false, ignoring case and surrounding whitespace, so a
			/// bad flag stops config loading.
			/// </summary>
			public override void executeBefore(IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes (s_legalAttributes);
				NullValueIndicatorName = configInfo.getAttribute ("nullName", "NULL");
				SuggestAttributesForXML = Boolean.Parse(configInfo.getAttribute ("suggestAttributes", "true"));
				NullAsElementAttribute = Boolean.Parse(configInfo.getAttribute ("nullAsElementAttribute", "false"));
				XmlOutSetOnly = Boolean.Parse(configInfo.getAttribute ("setOnly", "true"));
				BizObjCryptoKeyName = configInfo.getAttribute ("cryptoKeyName", "");

				Alronex.Application.currentApp.Log.println (99998,
					"Defined BizObj Xml Output Options:  nullName={0}, suggestAttributes={1}, nullAsElementAttribute={2}, setOnly={3}, cryptoKeyName={4}",
					NullValueIndicatorName, SuggestAttributesForXML, NullAsElementAttribute, XmlOutSetOnly, BizObjCryptoKeyName);
			}

			protected static string[] s_legalAttributes = new string[] {"nullName","nullAsElementAttribute","suggestAttributes","setOnly","cryptoKeyName"};
		}

		protected class BizObjConfigHandler : ConfigHandler
		{
			private BizObjManager m_mgr;
			public BizObjConfigHandler (BizObjManager mgr) {m_mgr = mgr;}

			/// <summary>
			/// Fields and methods nested in this element rely on the "bizObjType" context entry
			/// written below. For injections it holds the injected type's name, so child fields go
			/// into the existing definition.
			/// </summary>
			public override void executeBefore(IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes (s_legalAttributes);

				String type = configInfo.getAttribute ("type");
				String key = configInfo.getAttribute ("key");
				String extendsType = configInfo.getAttribute("extends");
                String injectsType = configInfo.getAttribute("injects");          
                Application.globalApp.Log.println(99998, "Defined BizObj {0} which extends {1}", type, extendsType);

                //Define the new type(s)
                String error = m_mgr.defineBizObjType(
                    type, key, extendsType, injectsType,
                    configInfo,
                    (string)configInfo.Context["filename"],null);

				// xmlError always throws, so the context entry below is not written when
				// definition fails.
				if (error != null) xmlError(configInfo.Context, error);

				configInfo.Context["bizObjType"] = (type == null) ? injectsType : type;
			}

			/// <summary>
			/// Signals that this definition has finished, so references that were waiting on this
			/// type can be resolved.
			/// </summary>
			public override void executeAfter(IConfigElement configInfo)
			{
				m_mgr.bizobjDefinitionComplete(configInfo.Context["bizObjType"].ToString());
			}

            protected static string[] s_legalAttributes = new string[] { "type", "extends", "key", "injects" };
		}

		protected class BizObjMethodConfigHandler : ConfigHandler
		{
			private BizObjManager enclosingInstance;

			public BizObjMethodConfigHandler (BizObjManager enclosingInstance)
			{
				this.enclosingInstance = enclosingInstance;
			}

			public override void executeBefore(IConfigElement configInfo)
			{
				// Attributes outside the legal list are not rejected. Each one comes back as a
				// name/value pair and is later applied to the method as a field decorator.
				IList   unknownAttrs = configInfo.checkUnknownAttributes (s_legalAttributes);

				String bizObjName = (String) configInfo.Context ["bizObjType"];
				String name       = configInfo.getAttribute ("name");
				String parameters = configInfo.getAttribute ("parameters", "");
				String language   = configInfo.getAttribute ("language", "jscript");

				System.Xml.XmlElement get = configInfo.Element.SelectSingleNode ("Get") as XmlElement;
				System.Xml.XmlElement set = configInfo.Element.SelectSingleNode ("Set") as XmlElement;

				String getScript = null;
				String setScript = null;

				// With no Get or Set child, the element's whole text is the getter script and the
				// method has no setter.
				if (get == null && set == null) 
				{
					getScript = configInfo.getChildText ().Trim();
				}
				else 
				{
					if (get != null) getScript = get.InnerText.Trim();
					if (set != null) setScript = set.InnerText.Trim();
				}

				// Strips a literal CDATA wrapper left in the text: 9 characters for "<![CDATA["
				// and 3 for "]]>". For example, "<![CDATA[x=1]]>" (15 characters) becomes
				// Substring(9, 3), which is "x=1".
				if (getScript != null && getScript.StartsWith("<![CDATA[")) getScript = getScript.Substring(9, getScript.Length - 12);
				if (setScript != null && setScript.StartsWith("<![CDATA[")) setScript = setScript.Substring(9, setScript.Length - 12);
                
                String error = enclosingInstance.defineMethod(bizObjName, name, language, getScript, parameters, setScript);
                if (error != null) xmlError(configInfo.Context, error);

                if (unknownAttrs.Count > 0)
                {
                    foreach (string[] decorator in unknownAttrs)
                    {
                        enclosingInstance.defineFieldDecorator(bizObjName, name, decorator[0], decorator[1]);
                    }
                }
			}

			protected static string[] s_legalAttributes = new String[] {"name", "language", "parameters"};
		}

		protected class BizObjFieldConfigHandler : ConfigHandler 
		{
			private BizObjManager m_mgr;
			public BizObjFieldConfigHandler (BizObjManager mgr) {m_mgr = mgr;}

			public override void executeBefore(IConfigElement configInfo) 
			{
				String bizObjType = (string) configInfo.Context["bizObjType"];
				IList unknownAttrs = configInfo.checkUnknownAttributes (s_legalAttributes);

				String name = configInfo.getAttribute ("name");
				String defaultValue = null;
				// A NULL child element gives the field a null default. Otherwise the element text
				// is the default, with missing text treated as an empty string, which defineField
				// turns into the type's default instance.
				if (configInfo.Element.GetElementsByTagName("NULL").Count == 0)
				{
					defaultValue = configInfo.getChildText ();
					if (defaultValue == null) defaultValue = "";
				}

				String type = configInfo.getAttribute ("type", "String");
				String validators = configInfo.getAttribute ("validator", "");
				String aggregate = configInfo.getAttribute ("aggregate", "true");

                String error = m_mgr.defineField(bizObjType, name, 
                    type, validators, aggregate, defaultValue, configInfo, (string)configInfo.Context["filename"]);

                if (error != null) xmlError(configInfo.Context, error);

                // Extra attributes are treated as decorators and are applied after the field
                // exists, because defineFieldDecorator looks the field up by name.
                if (unknownAttrs.Count > 0)
                {
                    foreach (string[] decorator in unknownAttrs)
                    {
                        m_mgr.defineFieldDecorator(bizObjType, name, decorator[0], decorator[1]);
                    }
                }
            }

            protected static string[] s_legalAttributes = new String[] { "name", "type", "validator", "aggregate" };
		}

        protected class FieldValidatorConfigHandler : ConfigHandler
        {
            private BizObjManager enclosingInstance;

            public FieldValidatorConfigHandler(BizObjManager enclosingInstance)
            {
                this.enclosingInstance = enclosingInstance;
            }

            public override void executeBefore(IConfigElement configInfo)
            {
                // does not accept any attributes. It's just to set a reference to another
                // class's static method
                configInfo.checkIllegalAttributes(s_legalAttributes);
                // The child text names a type whose static "register" method is called with the
                // current application, so that type can add its own validators.
                String function = configInfo.getChildText();
                Cmn.callStatic(function, "register", 
                    new Type[] { typeof(IApplication) }, 
                    new object[] { Application.currentApp });
            }

            protected static string[] s_legalAttributes = new String[] { };
        }

		protected class PatternValidatorConfigHandler : ConfigHandler
		{
			private BizObjManager m_mgr;
			public PatternValidatorConfigHandler (BizObjManager mgr) {m_mgr = mgr;}

			public override void executeBefore(IConfigElement configInfo)
			{
                IApplication app = Application.currentApp;

				configInfo.checkIllegalAttributes (s_legalAttributes);

				String pattern = configInfo.getAttribute("pattern");
				String example = configInfo.getAttribute("example");
				String replace = configInfo.getAttribute("replace");
                String descrip = configInfo.getAttribute("descrip"); 
                            
                // The replace text is checked as a pattern before registration, so a bad pattern
                // stops config loading at this element.
                String error = app.resMgr.patternErrorMessage(replace);
				if (error != null)
				{
					xmlError (configInfo.Context, error + " in replace=\"" + replace + "\"");
				}

				error = m_mgr.registerPrototype(pattern, new PatternValidator(example, replace, descrip));
				if (error != null)
				{
					xmlError (configInfo.Context, error + " in pattern=\"" + pattern + "\"");
				}
			}

			protected static string[] s_legalAttributes = new String[] {"pattern","example","replace", "descrip"};
		}

        private class DynamicBizObjRegistrationHandler : ConfigHandler
        {
            private BizObjManager m_mgr;

            public DynamicBizObjRegistrationHandler ( BizObjManager mgr )
            {
                m_mgr = mgr;
            }

            public override void executeBefore ( IConfigElement configInfo )
            {
                IApplication app = (IApplication) configInfo.Context["app"];
                IClassFactory callTypeFactory = Application.currentApp.factories["CallTypes"];

                // Only the first element child is used. Its element name picks a call type from
                // the "CallTypes" factory, and the element itself is passed to that call's
                // constructor.
                foreach ( XmlNode childNode in configInfo.Element.ChildNodes )
                {
                    if ( childNode is XmlElement )
                    {
                        m_mgr.dynamicBizObjRegister = (ICall)callTypeFactory.createFromNickName ( childNode.Name, new object[] { "DynamicRuleRegister", (XmlElement)childNode } );
                        Application.currentApp.Log.println ( 99999, "DynamicBizObjRegistration enabled to use ICall {0}", childNode.OuterXml );
                        break;
                    }
                }
            }
        }

        public BizObjManager ( IApplication app )
		{
		}

		/// <summary>
		/// Looks the type up in the active map first. On a miss it asks the dynamic registration
		/// call, if one is configured. A result from that call is returned but is not stored by
		/// this method, so each later miss calls it again.
		/// </summary>
		public IBizObjDefinition getBizObjDefinition (String bizObjTypeName)
		{
			IBizObjDefinition bizObjDef = BizObjDefinitions[bizObjTypeName] as IBizObjDefinition;

			if (bizObjDef == null && dynamicBizObjRegister != null)
			{
				try
				{
					bizObjDef = dynamicBizObjRegister.call (new object[] { bizObjTypeName }) as IBizObjDefinition;
				}
				catch (Exception e)
				{
                    //List blizobjs won't register but this failed lookup is ok
                    if ( !bizObjTypeName.StartsWith ( "List(" ) )
                    {
                        bool suppressLog = false;
                        string supressLogResolveString = Application.currentApp.resMgr.resolve ( "$SuppressBizObjNotRegLog$" );
                        if ( supressLogResolveString != "$SuppressBizObjNotRegLog$" )
                        {
                            try
                            {
                                suppressLog = Convert.ToBoolean ( supressLogResolveString );
                            }
                            catch ( Exception ex )
                            {
                            }
                        }

                        if ( suppressLog == false )
                        {
                            Application.currentApp.Log.println ( string.Format ( "Dynamic BizObj Registration failed with the following exception: {0}", e.ToString () ) );
                        }
                    }
				}
			}
			
			return bizObjDef;
		}

		public ICall dynamicBizObjRegister 
		{
			get { return m_dynamicBizObjRegister; }
			set { m_dynamicBizObjRegister = value; }
		}

		public IBizObjSource createSource (SourceType type, String info)
		{
			return createSource (type, info, null);
		}

		/// <summary>
		/// Only XmlRaw and Canonical are handled; any other source type returns null.
		/// </summary>
		public IBizObjSource createSource (SourceType type, String info, String extraInfo)
		{
			IBizObjSource source = null;
			switch (type)
			{
				case SourceType.XmlRaw:
					source = new xml.XmlBizSource (info);
					break;
					
				case SourceType.Canonical:
					source = (extraInfo == null) ? (IBizObjSource) new basic.FullBizObjSource (info) : (IBizObjSource) new basic.FullBizObjSource (info,extraInfo);
					break;
			}
			return source;
		}

		/// <summary>
		/// Unlike getDefinition, an unknown type throws BadBizObjTypeException here instead of
		/// returning null.
		/// </summary>
		public IBizObj create (String type)
		{
			IBizObjDefinition bizObjDef = getBizObjDefinition (type);
			
			if (bizObjDef == null) 
				throw new BadBizObjTypeException(Application.globalApp.resMgr.getMessage("BusinessObject.create",type));

			return basic.FullBizObj.createInstance(bizObjDef);
		}

		public IBizObjDefinition getDefinition (String type)
		{
			return getBizObjDefinition (type);
		}

		public IBizObjDefinition checkForDefinition (String type)
		{
			return getBizObjDefinition (type);
		}

		public IList Definitions
		{
			get { return ArrayList.ReadOnly (m_bizobjTypeNames); }
		}

		/// <summary>
		/// Sets the startup flag before any handler runs, so every definition made during config
		/// loading goes into the startup map.
		/// </summary>
		public void registerForConfig(Alronex.Config.IConfigManager config)
		{
			s_isStartup = true;

			BaseBizObj.resetFactoryReferences();
			basic.FullBizObj.resetFactoryReferences();

			config.registerHandler ("...<BizObjXmlOptions>",                     (IConfigHandler) new BizObjXmlOptionsConfigHandler (this));
			config.registerHandler ("...<BusinessObject>",                       (IConfigHandler) new BizObjConfigHandler (this));
			config.registerHandler ("...<BusinessObject> <Method>",              (IConfigHandler) new BizObjMethodConfigHandler (this));
			config.registerHandler ("...<BusinessObject> <Field>",               (IConfigHandler) new BizObjFieldConfigHandler (this));
			config.registerHandler ("...<FieldValidators> <Class>",              (IConfigHandler) new FieldValidatorConfigHandler (this));
			config.registerHandler ("...<ValidatorConfig> <PatternValidator>",   (IConfigHandler) new PatternValidatorConfigHandler (this));
            config.registerHandler ( "...<DynamicBizObjRegister>", (IConfigHandler)new DynamicBizObjRegistrationHandler ( this ) );
		}

		/// <summary>
		/// The flag is cleared first, so the next BizObjDefinitions access builds the runtime map.
		/// Unresolved forward references then stop startup with the collected error details, and
		/// only after that are scripts finalized.
		/// </summary>
		public void checkConfigStatus ()
		{
			s_isStartup = false;

			bool found = m_startupUnknownReferences.Count > 0;

			if (found) 
			{
				throw new BaseException ( m_startupUnknownReferences.GetUnknownErrorInfo () );
			}
			if (m_scripts != null) m_scripts.completeInitialization();
		}

		/// <summary>
		/// Created on first use, so checkConfigStatus finalizes scripts only when a method was
		/// defined.
		/// </summary>
		protected ScriptManager scripts 
		{
			get 
			{
                if (m_scripts == null) m_scripts = new ScriptManager ();
                return m_scripts;
			}
		}

        /// <summary>
        /// Stores the definition built by the overload below under the given type name and records
        /// the name, with or without extra map info. When only injecting, the out definition stays
        /// null, so nothing is stored here; the injected placeholder is stored by the overload
        /// itself.
        /// </summary>
        protected internal String defineBizObjType ( String type, String key, String extendsType, String injectsType,
            IConfigElement element, string fileName, string mapExtraInfo )
		{
            IBizObjDefinition bizObjDef = null;

            string error = defineBizObjType ( type, key, extendsType, injectsType, element, fileName, mapExtraInfo, out bizObjDef );
            if ( bizObjDef != null )
            {
                if ( mapExtraInfo != null )
                {
                    BizObjDefinitions.put ( type, bizObjDef, mapExtraInfo );
                }
                else
                {
                    BizObjDefinitions[type] = bizObjDef;
                }
                m_bizobjTypeNames.Add ( type );
            }
            return error;
		}


        /// <summary>
        /// Collects every rule violation into one message instead of stopping at the first. It
        /// returns null when there are none, and messages are joined without a separator.
        /// </summary>
        protected internal String defineBizObjType ( String type, String key, String extendsType, String injectsType,
            IConfigElement element, string fileName, string mapExtraInfo, out IBizObjDefinition bizObjDef )
        {
            bizObjDef = null;
            StringBuilder sb = new StringBuilder ( );
            if ( injectsType != null && extendsType != null )
            {
                sb.Append ( string.Format ( "BizObj definition extends '{0}' and injects '{1}'.  When injecting fields into an existing bizobj definition only inject should be used and no extends is defined.",
                    extendsType, injectsType ) );
            }

            if ( injectsType != null && type != null )
            {
                sb.Append ( string.Format ( "Type '{0}' injects '{1}'.  When injecting fields into an existing bizobj definition only inject should be used and no type is defined.", type, injectsType ) );
            }


            if ( injectsType == null && type == null )
            {
                sb.Append ( string.Format ( "BizObj definition must define either a type attribute or an injects attribute. BizObj definition in File {0} on Line {1} defines neither", fileName, element.LineNumber ) );
            }

            // Injection takes priority, so when both injects and extends are given, the message
            // above is reported but the injected type is still set up.
            if ( injectsType != null )
            {
                IBizObjDefinition injectsTypeSet = getBizObjDefinition ( injectsType );
                //If we have a defintion that we are injecting that does not yeat exist, simply create an empty defintion
                //and add it as an unknown reference to confirm that we fill it in later.
                if ( injectsTypeSet == null )
                {
                    // The placeholder is recorded as an unknown reference, so startup fails unless
                    // a real definition of this type arrives later.
                    injectsTypeSet = new BizObjDefinition ( injectsType, true );
                    m_startupUnknownReferences.addUnknownTypeReference ( injectsType, injectsTypeSet, element, fileName );
                    BizObjDefinitions[injectsType] = injectsTypeSet;
                }
            }
            else if ( type != null )
            {
                BizObjDefinition bizObjDefinition = BizObjDefinitions[type] as BizObjDefinition;
                // A placeholder created only by injection may be turned into a full definition. A
                // full definition that already exists may not be defined again.
                if ( bizObjDefinition != null && ( bizObjDefinition.IsInjectedFieldsOnly == false ) )
                {
                    sb.Append ( string.Format ( "Type '{0}' is being redefined.  If injection is desired, use the 'inject' attribute rather then 'type'", type ) );
                }
                else
                {
                    if ( bizObjDefinition == null )
                    {
                        bizObjDefinition = new BizObjDefinition ( type, key );
                    }
                    else
                    {
                        bizObjDefinition.setKeyFields ( key );
                        bizObjDefinition.IsInjectedFieldsOnly = false;
                    }


                    //Default to using bizobj as the base class if BizObj not explictly defined itself
                    if ( extendsType == null )
                    {
                        // Every type other than the root "BizObj" gets "BizObj" as its parent
                        // unless extends is given. For example, "Customer" without extends becomes
                        // a child of "BizObj".
                        extendsType = (type == BASE_BIZOBJ_NAME) ? null : BASE_BIZOBJ_NAME;
                    }

                    BizObjDefinition parent = null;
                    if ( extendsType != null )
                    {
                        parent = getBizObjDefinition ( extendsType ) as BizObjDefinition;
                        if ( parent == null )
                        {
                            //We don't have a parent yet because we are loading out of order.  Put this in the unknow refence hashtable and 
                            //set the parent once we have it.
                            m_startupUnknownReferences.addUnknownTypeReference ( extendsType, type, null, element, fileName );
                        }
                        else
                        {
                            bizObjDefinition.setParent ( parent );
                            //If the parent was previously added as only an injection target, it must be added as an unknown reference
                            if ( parent.IsInjectedFieldsOnly )
                            {
                                // Even though the parent is set, a parent that so far only holds
                                // injected fields is still pending. The reference is recorded
                                // again so that startup fails if that parent is never fully
                                // defined.
                                m_startupUnknownReferences.addUnknownTypeReference ( extendsType, type, null, element, fileName );
                            }
                        }
                    }
                }
                bizObjDef = bizObjDefinition;
            }

            return ( sb.Length != 0 ) ? sb.ToString () : null;
        }

		/// <summary>
		/// Only a full definition resolves waiting references; a type that holds only injected
		/// fields is skipped here.
		/// </summary>
		protected internal void bizobjDefinitionComplete (String bizobjType)
		{
            BizObjDefinition bizObjDef = BizObjDefinitions[bizobjType] as BizObjDefinition;
            if ( bizObjDef != null && bizObjDef.IsInjectedFieldsOnly == false )
            {
                m_startupUnknownReferences.fixUnknownReferences ( this, bizObjDef );
            }
		}

		protected internal String defineField (String bizObjType, String name, String type, 
            String validators, String aggregate, String defaultValue, IConfigElement element, string fileName)
		{
            BizObjDefinition bizObjDef = getBizObjDefinition ( bizObjType ) as BizObjDefinition;

            return defineField ( bizObjDef, name, type, validators, aggregate, defaultValue, element, fileName );

        }

        /// <summary>
        /// A type missing from the basic field type factory is treated as a business object, or as
        /// a list when it matches List(...). Basic types are created from the factory using the
        /// default text.
        /// </summary>
        protected internal String defineField ( IBizObjDefinition bizObjDef, String name, String type,
            String validators, String aggregate, String defaultValue, IConfigElement element, string fileName)
		{
			StringBuilder sb = new StringBuilder ();
			IClassFactory factoryForBasicTypes = Application.globalApp.factories["BizObjBizFieldTypes"];
			BizFieldType bizfldType = BizFieldType.Basic;
			Object defValue = (Object) defaultValue;

            if ( factoryForBasicTypes.entries.Contains ( type ) == false )
            {
                //If the type isn't Basic, either we are defining type to be a bizobj type, availible or not, or
                //we are defining a list
                BizObjDefinition defType = getBizObjDefinition ( type ) as BizObjDefinition;
                bizfldType = BizFieldType.BizObj;
                if ( defType == null )
                {
                    Match listMatch = s_bizObjListFieldPattern.Match ( type );
                    if ( listMatch.Success )
                    {
                        String includedType = listMatch.Groups[1].Value;
                        bizfldType = BizFieldType.List;
                        defType = getBizObjDefinition ( includedType ) as BizObjDefinition;
                        // For example, "List(Order)" gives includedType "Order" and an empty list
                        // default. If Order is not defined yet, the list holds a null definition
                        // and a forward reference is recorded.
                        defValue = basic.FullBizObjList.createInstance ( "", defType );

                        if ( defType == null )
                        {
                            m_startupUnknownReferences.addUnknownTypeReference ( includedType, bizObjDef.Name, name, element, fileName );
                        }
                    }
                    else
                    {
                        //It is possible that we are refering to a bizobj that isn't in the config file (yet).
                        //Create an empty one, so that we can reference the created fields.
                        //Previously we flagged this as an error, but with a lookup/dynamic registration framework, this may no
                        //longer be a configuration error.
                        m_startupUnknownReferences.addUnknownTypeReference ( type, bizObjDef.Name, name, element, fileName );
                        defValue = basic.FullBizObj.createInstance ( defType );
                    }
                }
                else
                {
                    defValue = basic.FullBizObj.createInstance ( defType );
                }
            }
            else
            {
                try
                {
                    if ( defaultValue != null )
                    {
                        // An empty default text creates the type's default instance, while other
                        // text is passed to the factory to build the value. A null default, from a
                        // NULL element, stays null.
                        defValue = (defaultValue.Length == 0) ? factoryForBasicTypes.createFromNickName ( type ) : factoryForBasicTypes.createFromNickName ( type, defaultValue );
                    }
                }
                catch ( ClassFactoryCreateException e )
                {
                    // A creation failure does not stop config loading. It is logged and recorded
                    // as an unknown reference, so checkConfigStatus reports it at the end of
                    // startup.
                    Application.currentApp.Log.println ( e.Message );
                    m_startupUnknownReferences.addUnknownTypeReference ( type, bizObjDef.Name, name, element, fileName );
                }
            }
			try 
			{
				BizObjField fld = ((BizObjDefinition) bizObjDef).addField (name, bizfldType, defValue, type) as BizObjField;
				// A validator parse error becomes the returned message and does not throw. The
				// field itself has already been added before the parse fails.
				fld.Validators = parseValidators (validators);
			}
			catch (ParseError e)
			{
				sb.Append (string.Format("Unknown validator '{0}' defined on '{1}.{2}'", e.Message, bizObjDef.Name, name));
			}
			
			return (sb.Length != 0) ? sb.ToString() : null;
		}

		protected internal String defineFieldDecorator (String bizObjType, String fieldName, String decoratorName, String decoratorValue)
		{
			IBizObjDefinition bizObjDef = getBizObjDefinition (bizObjType);

            return defineFieldDecorator ( bizObjDef, fieldName, decoratorName, decoratorValue );
		}

        protected internal String defineFieldDecorator ( IBizObjDefinition bizObjDef, String fieldName, String decoratorName, String decoratorValue )
        {
            StringBuilder sb = new StringBuilder ();
            // Decorators attach to an existing field, so for a field this looks up the field the
            // Field handler added first. For a method, the field comes from defineMethod.
            BizObjField field = bizObjDef.getField ( fieldName, true ) as BizObjField;
            IClassFactory factory = Application.globalApp.factories["BizObjFieldDecorators"];
            IDecorator decorator = factory.createFromNickName ( decoratorName, new object[] { decoratorName, decoratorValue, field } ) as IDecorator;
            
            if ( decorator != null )
            {
                field.addDecorator ( decorator );
            }
            else
            {
                sb.Append ( string.Format ( "Unknown decorator '{0}' specified on '{1}.{2}'.", decoratorName, bizObjDef.Name, field.Name ) );
            }

            return ( sb.Length != 0 ) ? sb.ToString () : null;
        }

		protected internal String defineMethod (String bizObjName, String name, String language, String getScript, String parameters, String setScript)
		{
			IBizObjDefinition bizObjType = getBizObjDefinition (bizObjName);
            return defineMethod ( bizObjType, name, language, getScript, parameters, setScript );
        }

        protected internal String defineMethod ( IBizObjDefinition bizObjType, String name, String language, String getScript, String parameters, String setScript )
        {
			StringBuilder sb = new StringBuilder ();
			IClassFactory factoryForBasicTypes = Application.globalApp.factories["BizObjBizFieldTypes"];

            // Scripts always receive self and app first, followed by any declared parameters. For
            // example, "a,b" gives "self,app,a,b", and an empty list gives just "self,app".
            StringBuilder paramNames = new StringBuilder();
            paramNames.Append("self,app");
            if (parameters != null && parameters.Length > 0)
            {
                paramNames.Append(",");
            }
            paramNames.Append(parameters);

            string[] get_paramNames = paramNames.ToString().Split(',');
            // Setters always take exactly self, app and the new value.
            string[] set_paramNames = new string[] { "self", "app", "val" };
			string get_Name;
			string set_Name;
			BizFieldType bizfldType = BizFieldType.Method;
			Object defValue = null;
			
			// Function names combine the type and method name, for example "Order_total_get". A
			// missing script leaves its name null.
			get_Name = (getScript == null) ? null : bizObjType.Name + "_" + name + "_get";
			set_Name = (setScript == null) ? null : bizObjType.Name + "_" + name + "_set";

			try 
			{
				if (getScript != null) scripts.defineFunction(language, get_Name, get_paramNames, getScript);
				if (setScript != null) scripts.defineFunction(language, set_Name, set_paramNames, setScript);
			}
			catch (Exception e)
			{
				// Script definition errors are returned as text, but the method field is still
				// added below with the same names.
				sb.Append (e.Message);
			}
			
			defValue = factoryForBasicTypes.createFromNickName ("ScriptMethod", scripts, language, get_Name, get_paramNames, set_Name, set_paramNames); 

			((BizObjDefinition) bizObjType).addField (name, bizfldType, defValue, defValue.GetType().Name);
		
			return (sb.Length != 0) ? sb.ToString() : null;
		}

		/// <summary>
		/// A pattern that resource checks reject is logged and returned as the error, and the
		/// prototype is not kept.
		/// </summary>
		protected internal String registerPrototype (String pattern, FieldValidator proto)
		{
			String error = Application.globalApp.resMgr.patternErrorMessage (pattern);

			if (error != null)
			{
				Application.currentApp.Log.println ("Class " + proto.GetType().FullName + " uses pattern /" + pattern + "/ with " + error);
				return error;
			}

			proto.setPatternMatch (pattern, Application.globalApp.resMgr.knownGoodPattern (pattern));

			m_validatorPrototypes.Add (proto);
			return null;
		}

		protected internal IList parseValidators (String validators)
		{
			IList returnValidators = new ArrayList ();
			// Validators are separated by ';' and an empty string gives none. For example, "a; b"
			// is checked as "a" and "b".
			String [] splitValidators = (validators.Length == 0) ? new String[0] : validators.Split (';');
			FieldValidator validatorProto;
			
			foreach (String validatorString in splitValidators)
			{
				String validatorPattern = validatorString.Trim();
				validatorProto = null;
				int matchLength = -1;
				String errorMessage = null;
				String invalidText = null;
				String extraInfo = null;

				foreach (FieldValidator p in m_validatorPrototypes)
				{
					Regex regex = p.regexp;
					Match match = regex.Match (validatorPattern);

					// Uses the longest match among all prototypes. Because the test is >=, a
					// later-registered prototype wins a tie, and its groups 1 to 3 supply the
					// message, invalid text and extra info.
					if (match.Success && ((match.Length >= matchLength)))
					{
						validatorProto = p;
						matchLength = match.Length;
						errorMessage = match.Groups[1].Value;
						invalidText = match.Groups[2].Value;
						extraInfo = match.Groups[3].Value;
						}
					}

				if (validatorProto == null)
				{					
					// With no matching prototype, the text is tried as a resource pattern name in
					// braces. If that pattern is valid, an ad hoc pattern validator is built from
					// it; otherwise parsing fails with ParseError.
					if (Application.globalApp.resMgr.patternErrorMessage ("{"+validatorPattern+"}") == null)
					{
						validatorProto = new PatternValidator (validatorPattern, "{"+validatorPattern+"}", "like a " + validatorPattern);
					}
					else
					{
						throw new ParseError("Unknown validator: " + validatorPattern);
					}
				}

				// A matching OptionalValidator prototype is accepted but adds no validator to the
				// list.
				if (!(validatorProto is OptionalValidator)) returnValidators.Add (validatorProto.create (validatorPattern, errorMessage, invalidText, extraInfo));
			}

			return returnValidators;
		}

        protected IMap BizObjDefinitions
        {
            get
            {
				// Locked so that concurrent first access cannot build the runtime map twice or
				// copy it while the startup map is being cleared.
				lock (this)
				{
					if (s_isStartup)
					{
						if (m_startUp_bizobjDefs == null)
						{
							IClassFactory dictFactory = Application.globalApp.factories["Dictionaries"];
							m_startUp_bizobjDefs = dictFactory.createFromNickName ("bizobj_versioning") as IMap;
						}
						return m_startUp_bizobjDefs;
					}
					else
					{
						if (m_bizobjDefs == null)
						{
							IClassFactory dictFactory = Application.globalApp.factories["Dictionaries"];
							m_bizobjDefs = dictFactory.createFromNickName ("bizobj_versioning") as IMap;
							if ( m_startUp_bizobjDefs != null )
							{
								// When both maps have the same runtime type, the startup map
								// object becomes the runtime map. Otherwise its entries are copied
								// across and it is cleared, and either way the startup reference
								// is then dropped.
								if ( m_bizobjDefs.GetType().Equals(m_startUp_bizobjDefs.GetType()) )
								{
									m_bizobjDefs = m_startUp_bizobjDefs;
								}
								else
								{
									foreach ( System.Collections.DictionaryEntry de in (System.Collections.IDictionary)m_startUp_bizobjDefs )
									{
										((System.Collections.IDictionary)m_bizobjDefs).Add ( de.Key, de.Value );
									}
									((System.Collections.IDictionary)m_startUp_bizobjDefs).Clear();
								}
							}
							m_startUp_bizobjDefs = null;
						}
						return m_bizobjDefs;
					}
				}
            }
		}

		public IBizObjList createList(string objectType)
		{
			IBizObjList list = createList( SourceType.Canonical, objectType );
            return list;
		}

		public IBizObjList createList(SourceType srcType, String objectType)
		{
			IBizObjList list = createList( srcType, "", objectType, null );
            return list;
		}

		public IBizObjList createList (SourceType srcType, String sourceInfo, String objectType, String listInfo)
		{
			IBizObjSource src  = createSource( srcType, sourceInfo );
            IBizObjList list = src.getList( objectType, listInfo );
            return list;
        }

        /// <summary>
        /// Iterator sets are cached by name. On a miss, a set is built from the factory of the same
        /// name, with one iterator created for each factory entry.
        /// </summary>
        public IBizObjIterator getIterator(string iteratorSetName)
        {
            IBizObjIterator iterator = s_emptyIterator;
            if (m_iterators != null && !m_iterators.TryGetValue(iteratorSetName, out iterator))
            {
                iterator = s_emptyIterator;
            }
            if (iterator == s_emptyIterator)
            {
                IClassFactory iteratorSetFactory = Application.currentApp.factories[iteratorSetName];
                // With no such factory, the shared empty iterator is returned and nothing is
                // cached, so the factory is checked again on the next call.
                if (iteratorSetFactory != null)
                {
                    IteratorSet newSet = new IteratorSet();

                    foreach (string name in iteratorSetFactory.entries.Keys)
                    {
                        newSet.addIterator((IBizObjIterator)iteratorSetFactory.createFromNickName(name));
                    }

                    if (m_iterators == null) m_iterators = new Dictionary<string, IBizObjIterator>();
                    m_iterators[iteratorSetName] = iterator = (IBizObjIterator)newSet;
                }
            }
            return iterator;
        }
	}
}
