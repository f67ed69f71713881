/*
 * Builds and holds the business object type registry that configuration fills in at startup, and
 * answers lookups and instance creation at run time. registerForConfig sets a static startup flag
 * and hooks nested handlers for XML elements; each handler turns its element into calls on
 * defineBizObjType, defineField, defineMethod, defineFieldDecorator or registerPrototype.
 * References to types not yet defined are recorded in m_startupUnknownReferences and resolved as
 * each definition closes, and checkConfigStatus then ends startup, throws if any remain
 * unresolved, and finishes script setup. After startup, BizObjDefinitions swaps its startup map
 * for a run-time map, and getBizObjDefinition falls back to an optional dynamic registration call
 * for names it cannot find.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Caching;
using System.Xml;
using Swaf.BizObj.basic;
using Swaf.BizObj.fieldValidator;
using Swaf.BizObj.xml;
using Swaf.Call;
using Swaf.Config;
using Swaf.Container;
using Swaf.Logging;
using Swaf.Script;

namespace Swaf.BizObj {
    #region class BizObjManager
    public class BizObjManager : MarshalByRefObject, IBizObjManager, IConfigPartner {

        #region constants
        protected const string BASE_BIZOBJ_NAME = "BizObj";
        #endregion

        #region BizObject Methods
        public BizObjManager(IApplication app)
            : base() {
        }

        /// <summary>
        /// Looks the name up in the registry first; only on a miss with a dynamic register set does
        /// it call that ICall with the type name and use the result if it is an IBizObjDefinition.
        /// Returns null when neither source yields a definition.
        /// </summary>
        public IBizObjDefinition getBizObjDefinition(string bizObjTypeName) {
            IBizObjDefinition retDef = BizObjDefinitions[bizObjTypeName] as IBizObjDefinition;
            if (retDef == null && dynamicBizObjRegister != null) {
                try {
                    // Any exception from the dynamic call is swallowed here, so callers only see a
                    // null result and must handle that themselves.
                    retDef = m_dynamicBizObjRegister.call(bizObjTypeName) as IBizObjDefinition;
                } catch (Exception ex) {
                    // Names starting with "List(" are never logged on failure, because list field
                    // types such as "List(Address)" are tried through this method as well.
                    if (!bizObjTypeName.StartsWith("List(")) {
                        bool doSupress = false;
                        string suppress = Application.currentApp.resMgr.resolve("$SuppressBizObjNotRegLog$");
                        // The resource manager hands the token back unchanged when no value is
                        // set, so an unchanged result means the suppression setting is absent and
                        // logging stays on.
                        if (suppress != "$SuppressBizObjNotRegLog$") {
                            try {
                                // Text that is not a boolean leaves doSupress false, so a bad
                                // setting still logs.
                                doSupress = Convert.ToBoolean(suppress);
                            } catch {
                            }
                        }

                        if (!doSupress)
                            Application.currentApp.Log.println(String.Format("Dynamic BizObj Registration failed with the following exception: {0}", ex.ToString()));
                    }
                }
            }
            return retDef;
        }

        /// <summary>
        /// Set by DynamicBizObjRegistrationHandler from configuration; while null,
        /// getBizObjDefinition never looks beyond the registry.
        /// </summary>
        public ICall dynamicBizObjRegister {
            get { return m_dynamicBizObjRegister; }
            set { m_dynamicBizObjRegister = value; }
        }

        public IBizObjSource createSource(SourceType type, string info) {
            return createSource(type, info, null);
        }

        /// <summary>
        /// Only XmlSource and BasicSource are handled; any other type returns null. Both read the
        /// XML text into full biz objects (XmlBizSource's objects cannot be read). A non-null
        /// extraInfo selects the two-argument FullBizObjSource constructor.
        /// </summary>
        public IBizObjSource createSource(SourceType type, string info, string extraInfo) {
            IBizObjSource ret = null;
            switch (type) {
                case SourceType.XmlSource:
                // Both source types map to the same class; passing extraInfo as null picks the
                // one-argument constructor, so createSource(type, info) and createSource(type,
                // info, null) behave alike.
                case SourceType.BasicSource: ret = extraInfo == null ? new FullBizObjSource(info) : new FullBizObjSource(info, extraInfo); break;
            }
            return ret;
        }

        /// <summary>
        /// Unlike getDefinition, an unknown type is an error here: a null definition from the
        /// registry and the dynamic register raises BadBizObjTypeException.
        /// </summary>
        public IBizObj create(string type) {
            IBizObjDefinition bizDef = getBizObjDefinition(type);
            if (bizDef == null)
                throw new BadBizObjTypeException(Application.globalApp.resMgr.getMessage("BusinessObject.create", type));
            return FullBizObj.createInstance(bizDef);
        }

        public IBizObjDefinition getDefinition(string type) {
            return getBizObjDefinition(type);
        }

        public IBizObjDefinition checkForDefinition(string type) {
            return getBizObjDefinition(type);
        }

        /// <summary>
        /// Names are added once per successful definition, in configuration order; the list handed
        /// out cannot be changed by callers.
        /// </summary>
        public IList Definitions {
            get { return ArrayList.ReadOnly(m_bizobjTypeNames); }
        }
        #endregion

        #region Script Methods
        /// <summary>
        /// Created on first use so that managers without script methods never build a
        /// ScriptManager; checkConfigStatus only completes initialization if it exists.
        /// </summary>
        public ScriptManager scripts {
            get {
                if (m_scripts == null)
                    m_scripts = new ScriptManager();
                return m_scripts;
            }
        }
        #endregion

        #region IConfigPartner Methods

        /// <summary>
        /// Must run before the configuration is read: setting s_isStartup makes BizObjDefinitions
        /// use the startup map, and resetting the factory references on both object classes clears
        /// what they held from any earlier load.
        /// </summary>
        public void registerForConfig(IConfigManager config) {
            s_isStartup = true;
            BaseBizObj.resetFactoryReferences();
            FullBizObj.resetFactoryReferences();

            // The patterns nest, so Method and Field handlers run inside a BusinessObject element
            // and read the "bizObjType" context value its handler sets.
            config.registerHandler("...<BizObjXmlOptions>", new BizObjXmlOptionsConfigHandler(this));
            config.registerHandler("...<BusinessObject>", new BizObjConfigHandler(this));
            config.registerHandler("...<BusinessObject> <Method>", new BizObjMethodConfigHandler(this));
            config.registerHandler("...<BusinessObject> <Field>", new BizObjFieldConfigHandler(this));
            config.registerHandler("...<FieldValidators> <Class>", new FieldValidatorConfigHandler(this));
            config.registerHandler("...<ValidatorConfig> <PatternValidator>", new PatternValidatorConfigHandler(this));
            config.registerHandler("...<DynamicBizObjRegister>", new DynamicBizObjRegistrationHandler(this));
        }

        /// <summary>
        /// Called once configuration is done. Clearing s_isStartup first means the next
        /// BizObjDefinitions access moves the definitions into the run-time map.
        /// </summary>
        public void checkConfigStatus() {
            s_isStartup = false;
            // Any type still referenced but never defined, such as an extends target or field type
            // spelled wrong, stops startup with a BaseException listing them.
            bool hasUnknowns = m_startupUnknownReferences.HasUnknownObjectReferences;
            if (hasUnknowns)
                throw new BaseException(m_startupUnknownReferences.GetUnknownErrorInfo());

            if (m_scripts != null)
                m_scripts.completeInitialization();
        }
        #endregion

        #region BizObj Type Methods
        // Return an error string on failure
        protected internal string defineBizObjType(string type, string key, string extendsType, string injectsType, IConfigElement element, string fileName, string mapExtraInfo) {
            // Wraps the out-parameter overload and, when it yields a definition, stores it under
            // its type name and adds the name to m_bizobjTypeNames. Injection yields no
            // definition, so injected types are neither re-stored nor added to the name list here.
            IBizObjDefinition defInfo;
            string error = defineBizObjType(type, key, extendsType, injectsType, element, fileName, mapExtraInfo, out defInfo);
            if (defInfo != null) {
                // With mapExtraInfo the map's put is used with that extra information, otherwise a
                // plain dictionary assignment under the type name.
                if (mapExtraInfo != null) {
                    ((INameAddressSupport)BizObjDefinitions).put(type, defInfo, mapExtraInfo);
                } else {
                    ((IDictionary)BizObjDefinitions)[type] = defInfo;
                }

                m_bizobjTypeNames.Add(type);
            }

            return error;
        }



        /// <summary>
        /// Defines a type at run time from a bizobj that describes it: "name" gives the type,
        /// "baseBizObj" the parent, and "fields" a list of name/type pairs.
        /// </summary>
        public void defineBizObjType(IBizObj defInfo) {

            string type = (string)defInfo.get("name");
            // An empty key, no injection and no config element or file; if the type and base are
            // both missing, the error text would read element.LineNumber from this null element.
            string key = "";
            string extendsType = (string)defInfo.get("baseBizObj");
            string injectsType = null;
            IConfigElement element = null;
            string fileName = null;

            string mapExtraInfo = null;

            IBizObjDefinition bizObjDef;
            defineBizObjType(type, key, extendsType, injectsType, element, fileName, mapExtraInfo, out bizObjDef);
            if (bizObjDef != null) {
                ((IDictionary)BizObjDefinitions)[type] = bizObjDef;
                m_bizobjTypeNames.Add(type);
            }

            IBizObjList fields = (IBizObjList)defInfo.get("fields");
            foreach (IBizObj field in fields) {
                string fieldName = (string)field.get("name");
                string fieldValue = (string)field.get("type");
                // Run-time fields get no validators and a null default, so NetClass fields start
                // with no value.
                string validators = "";
                string aggregate = null;
                string defaultValue = null;

                defineField(bizObjDef, fieldName, fieldValue, validators, aggregate, defaultValue, element, fileName);
            }
        }



        public void undefineBizObjType(string typeName) {
        }



        // Return an error string on failure
        protected internal string defineBizObjType(string type, string key, string extendsType, string injectsType, IConfigElement element, string fileName,
                                                   string mapExtraInfo,
                                                   out IBizObjDefinition bizObjDef) {

            // Errors are collected rather than thrown, so several problems with one element are
            // reported together and processing goes on where it can.
            bizObjDef = null;
            StringBuilder error = new StringBuilder();

            // A definition must be either a new type (type, optionally extends) or an injection
            // into another type (injects alone); these three checks enforce that.
            if (injectsType != null && extendsType != null)
                error.Append(String.Format("BizObj definition extends '{0}' and injects '{1}'.  When injecting fields into an existing bizobj definition only inject should be used and no extends is defined.", extendsType, injectsType));
            if (injectsType != null && type != null)
                error.Append(String.Format("Type '{0}' injects '{1}'.  When injecting fields into an existing bizobj definition only inject should be used and no type is defined.", type, injectsType));
            if (injectsType == null && type == null)
                error.Append(String.Format("BizObj definition must define either a type attribute or an injects attribute. BizObj definition in File {0} on Line {1} defines neither", fileName, element.LineNumber));

            // Injection only makes sure the target exists; fields added by the nested Field
            // elements go onto it through the "bizObjType" context value.
            if (injectsType != null) {
                IBizObjDefinition injDef = getBizObjDefinition(injectsType);
                if (injDef == null) {
                    // When the target is not yet defined, a placeholder is stored under its name
                    // and noted as unknown, so the injected fields have somewhere to live until
                    // the real type arrives.
                    injDef = new BizObjDefinition(injectsType, true);
                    m_startupUnknownReferences.addUnknownTypeReference(injectsType, injDef, element, fileName);
                    ((IDictionary)BizObjDefinitions)[injectsType] = injDef;
                }
            } else if (type != null) {
                BizObjDefinition def = BizObjDefinitions[type] as BizObjDefinition;
                // An existing definition may only be taken over if it holds injected fields alone;
                // a second full definition of the same type is an error.
                if (def != null && !def.IsInjectedFieldsOnly)
                    error.Append(String.Format("Type '{0}' is being redefined.  If injection is desired, use the 'inject' attribute rather then 'type'", type));
                else {
                    if (def == null)
                        def = new BizObjDefinition(type, key);
                    else {
                        def.setKeyFields(key);
                        def.IsInjectedFieldsOnly = false;
                    }

                    // Every type except the root inherits from "BizObj" by default, e.g. type
                    // "Customer" with no extends gets parent "BizObj", while "BizObj" itself gets
                    // no parent.
                    if (extendsType == null)
                        extendsType = type == BASE_BIZOBJ_NAME ? null : BASE_BIZOBJ_NAME;

                    BizObjDefinition parent = null;
                    if (extendsType != null) {
                        parent = getBizObjDefinition(extendsType) as BizObjDefinition;
                        // An undefined parent is recorded for later resolution rather than
                        // failing, so a type may be declared before the type it extends.
                        if (parent == null) {
                            m_startupUnknownReferences.addUnknownTypeReference(extendsType, type, null, element, fileName);
                        } else {
                            def.setParent(parent);
                            // A parent that is still only an injection placeholder is set but also
                            // recorded as unknown, since its real definition has not been seen
                            // yet.
                            if (parent.IsInjectedFieldsOnly)
                                m_startupUnknownReferences.addUnknownTypeReference(extendsType, type, null, element, fileName);
                        }
                    }
                }

                bizObjDef = def;
            }

            return error.Length == 0 ? null : error.ToString();
        }

        /// <summary>
        /// Runs when a BusinessObject element closes; unknown references that waited on this type
        /// are resolved now that its fields are complete. Placeholders built only from injection
        /// are skipped because they are not final yet.
        /// </summary>
        protected internal void bizobjDefinitionComplete(string bizobjType) {
            BizObjDefinition def = BizObjDefinitions[bizobjType] as BizObjDefinition;
            if (def != null && !def.IsInjectedFieldsOnly)
                m_startupUnknownReferences.fixUnknownReferences(this, def);
        }

        // Return an error string on failure
        protected internal string defineField(string bizObjType, string name, string type, string validators, string aggregate, string defaultValue,
            IConfigElement element, string fileName
            ) {

            // Looks the type up by name; defineField below asserts that it was found.
            IBizObjDefinition bizObjDef = getBizObjDefinition(bizObjType) as BizObjDefinition;
            return defineField(bizObjDef, name, type, validators, aggregate, defaultValue, element, fileName);
        }

        /// <summary>
        /// Adds a field to a definition, choosing its kind and default value from the type text.
        /// Validator parsing errors come back as text; unknown types are recorded for
        /// checkConfigStatus instead.
        /// </summary>
        protected internal string defineField(IBizObjDefinition bizObjDef, string name, string type, string validators, string aggregate, string defaultValue,
            IConfigElement element, string fileName
            ) {

            System.Diagnostics.Debug.Assert(bizObjDef != null);
            StringBuilder error = new StringBuilder();

            IClassFactory ftFactory = Application.globalApp.factories["BizObjBizFieldTypes"];
            BizFieldType fieldType = BizFieldType.NetClass;
            object value = defaultValue;
            // A type name registered in the "BizObjBizFieldTypes" factory is a plain .NET value;
            // anything else is taken to be a business object type.
            if (!ftFactory.entries.Contains(type)) {
                BizObjDefinition typeDef = getBizObjDefinition(type) as BizObjDefinition;
                fieldType = BizFieldType.BizObj;
                if (typeDef == null) {
                    // Matches list types such as "List(Address)", capturing "Address" as the
                    // element type; the match ignores case and allows spaces before the
                    // parenthesis.
                    Match listMatch = s_bizObjListFieldPattern.Match(type);
                    if (listMatch.Success) {
                        string innerType = listMatch.Groups[1].Value;
                        fieldType = BizFieldType.BizObjList;
                        typeDef = getBizObjDefinition(innerType) as BizObjDefinition;
                        // A list field starts with an empty list of the element type.
                        value = FullBizObjList.createInstance("", typeDef);
                        if (typeDef == null) {
                            m_startupUnknownReferences.addUnknownTypeReference(innerType, bizObjDef.Name, name, element, fileName);
                        }
                    } else {
                        // Neither a known type nor a list pattern: the name is recorded as unknown
                        // against this field so startup fails if it is never defined.
                        m_startupUnknownReferences.addUnknownTypeReference(type, bizObjDef.Name, name, element, fileName);
                        value = FullBizObj.createInstance(typeDef);
                    }
                } else {
                    // A field whose type is a known business object starts with a fresh instance
                    // of that type.
                    value = FullBizObj.createInstance(typeDef);
                }
            } else {
                try {
                    // A null default leaves the value null (the field element held a NULL child);
                    // an empty default uses the no-argument factory create, and other text is
                    // passed to the factory to parse.
                    if (defaultValue != null) {
                        if (defaultValue.Length == 0)
                            value = ftFactory.createFromNickName(type);
                        else
                            value = ftFactory.createFromNickName(type, defaultValue);
                    }
                } catch (ClassFactoryCreateException e) {
                    Application.currentApp.Log.println(e.Message);
                    // The field type may be defined later in the configuration; it is checked again once startup is complete.
                    m_startupUnknownReferences.addUnknownTypeReference(type, bizObjDef.Name, name, element, fileName);
                }
            }

            try {
                // The field is added even when its default could not be built, so the definition's
                // field list stays complete.
                BizObjField field = ((BizObjDefinition)bizObjDef).addField(name, fieldType, value, type) as BizObjField;
                System.Diagnostics.Debug.Assert(field != null);
                // ParseError from parseValidators is turned into an error message naming the type
                // and field; the field itself has already been added.
                field.Validators = parseValidators(validators);
            } catch (ParseError e) {
                error.Append(String.Format("Unknown validator '{0}' defined on '{1}.{2}'",
                    e.Message, bizObjDef.Name, name));
            }

            return error.Length == 0 ? null : error.ToString();
        }
        #endregion
        #region Formatter Methods
        // Return an error string on failure
        protected internal string defineFieldDecorator(string bizObjType, string fieldName,
            string decoratorName, string decoratorValue) {
            IBizObjDefinition bizObjDef = getBizObjDefinition(bizObjType);
            return defineFieldDecorator(bizObjDef, fieldName, decoratorName, decoratorValue);
        }

        /// <summary>
        /// Attaches a decorator named in an unknown attribute of a Field or Method element to that
        /// field.
        /// </summary>
        protected internal string defineFieldDecorator(IBizObjDefinition bizObjDef, string fieldName,
            string decoratorName, string decoratorValue) {

            StringBuilder error = new StringBuilder();

            System.Diagnostics.Debug.Assert(bizObjDef != null);
            BizObjField field = bizObjDef.getField(fieldName, true) as BizObjField;
            System.Diagnostics.Debug.Assert(field != null);

            IClassFactory df = Application.globalApp.factories["BizObjFieldDecorators"];
            // The decorator is created by nickname from "BizObjFieldDecorators" with its name,
            // value and target field; if the cast to IDecorator yields null, an error message is
            // returned instead of a decorator being added.
            IDecorator decorator = df.createFromNickName(decoratorName, decoratorName, decoratorValue, field) as IDecorator;
            if (decorator != null)
                field.addDecorator(decorator);
            else
                error.Append(String.Format("Unknown decorator '{0}' specified on '{1}.{2}'.",
                    decoratorName, bizObjDef.Name, field.Name));

            return error.Length == 0 ? null : error.ToString();
        }
        #endregion
        #region Method Methods
        // Return an error string on failure
        protected internal string defineMethod(string bizObjName, string name, string language, string getScript, 
            string parameters, string setScript) {
            IBizObjDefinition bizObjType = getBizObjDefinition(bizObjName);
            return defineMethod(bizObjType, name, language, getScript, parameters, setScript);
        }

        /// <summary>
        /// Turns a Method element into a script-backed field: a getter and optional setter script
        /// are defined, then a "ScriptMethod" value wrapping them is added as a field of kind
        /// Method.
        /// </summary>
        protected internal string defineMethod(IBizObjDefinition bizObjType, string name,
            string language, string getScript, string parameters, string setScript) {

            StringBuilder error = new StringBuilder();

            IClassFactory ftFactory = Application.globalApp.factories["BizObjBizFieldTypes"];

            // Getter parameters always begin with self and app; e.g. parameters "a,b" gives [self,
            // app, a, b], and an empty string gives [self, app].
            StringBuilder getParms = new StringBuilder();
            getParms.Append("self,app");
            if (parameters != null && parameters.Length > 0)
                getParms.Append(",");
            getParms.Append(parameters);
            string[] getArray = getParms.ToString().Split(',');

            string[] setParms = { "self", "app", "val" };

            // Function names combine type and method, e.g. type "Order" with method "total" gives
            // "Order_total_get", so methods of different types don't collide in the shared
            // ScriptManager.
            string getName = getScript == null ? null : bizObjType.Name + "_" + name + "_get";
            string setName = setScript == null ? null : bizObjType.Name + "_" + name + "_set";
            try {
                if (getScript != null)
                    scripts.defineFunction(language, getName, getArray, getScript);
                if (setScript != null)
                    scripts.defineFunction(language, setName, setParms, setScript);
            } catch (Exception ex) {
                error.Append(ex.Message);
            }

            BizFieldType fieldType = BizFieldType.Method;
            object value = ftFactory.createFromNickName("ScriptMethod", scripts, language, getName, getArray, setName, setParms);

            ((BizObjDefinition)bizObjType).addField(name, fieldType, value, value.GetType().Name);

            return error.Length == 0 ? null : error.ToString();
        }
        #endregion

        #region Pattern matching methods
        // Return an error string on failure
        protected internal string registerPrototype(string pattern, FieldValidator proto) {
            string error = Application.globalApp.resMgr.patternErrorMessage(pattern);
            if (error != null) {
                Application.currentApp.Log.println("Class " + proto.GetType().FullName + " uses pattern /" + pattern + "/ with " + error);
                return error;
            }

            // The prototype keeps both the pattern and what knownGoodPattern returns for it;
            // parseValidators then matches text with the prototype's regexp.
            proto.setPatternMatch(pattern, Application.globalApp.resMgr.knownGoodPattern(pattern));
            m_validatorPrototypes.Add(proto);
            return null;
        }

        /// <summary>
        /// Splits a semicolon-separated validator list and builds one validator instance per entry.
        /// Empty input gives an empty list; an entry no prototype or resource pattern can match
        /// throws ParseError.
        /// </summary>
        protected internal IList parseValidators(string validators) {
            IList result = new ArrayList();
            string[] splitValidators = validators.Length == 0 ? new string[0] : validators.Split(';');

            foreach (string entry in splitValidators) {
                string vText = entry.Trim();

                // Use this validator - it's got the longest match
                FieldValidator val = null;
                int length = -1;
                string param1 = null, param2 = null, param3 = null;

                // For each validator type
                foreach (FieldValidator type in m_validatorPrototypes) {
                    Regex regx = type.regexp;
                    Match match = regx.Match(vText);
                    // If this type matches and has the longest match so far
                    if (match.Success && match.Length >= length) {
                        val = type;
                        length = match.Length;
                        // Up to three captured groups are passed to the new validator; a group
                        // missing from the pattern yields an empty string.
                        param1 = match.Groups[1].Value;
                        param2 = match.Groups[2].Value;
                        param3 = match.Groups[3].Value;
                    }
                }

                // if none of the BizObj validators matched, check to
                // see if we are dealing with a built in regular expression
                // validator defined in our resource manager
                if (val == null) {
                    // The entry is tried as a named pattern of the resource manager by wrapping it
                    // in braces, e.g. "zip" becomes "{zip}"; if the resource manager accepts it, a
                    // PatternValidator is built around it.
                    string tryPattern = "{" + vText + "}";
                    if (Application.globalApp.resMgr.patternErrorMessage(tryPattern) == null)
                        val = new PatternValidator(vText, tryPattern, "like a " + vText);
                    else
                        throw new ParseError("Unknown validator: " + vText);
                }

                // A matched OptionalValidator is never added, so such an entry yields no validator
                // instance.
                if (!(val is OptionalValidator))
                    result.Add(val.create(vText, param1, param2, param3));
            }
            return result;
        }
        #endregion

        #region private
        #region BizObjDefinitions
        /// <summary>
        /// Static, so the startup phase is shared by every manager in the process;
        /// registerForConfig sets it and checkConfigStatus clears it.
        /// </summary>
        protected static bool s_isStartup = false;
        /// <summary>
        /// Returns the startup map while s_isStartup is set and the run-time map afterwards, both
        /// made by the "bizobj_versioning" dictionary nickname. Access is locked on the manager so
        /// the swap happens once.
        /// </summary>
        protected IMap BizObjDefinitions {
            get {
                lock (this) {
                    if (s_isStartup) {
                        if (m_startUp_bizobjDefs == null) {
                            IClassFactory dictFactory = Application.globalApp.factories["Dictionaries"];
                            Debug.Assert(dictFactory != null);
                            m_startUp_bizobjDefs = dictFactory.createFromNickName("bizobj_versioning") as IMap;

                        }

                       
                        return m_startUp_bizobjDefs;
                    }

                    if (m_bizobjDefs == null) {
                        IClassFactory dictFactory = Application.globalApp.factories["Dictionaries"];
                        Debug.Assert(dictFactory != null);
                        m_bizobjDefs = dictFactory.createFromNickName("bizobj_versioning") as IMap;

                        // If the run-time map has the same class as the startup map, the startup
                        // map is simply kept; otherwise its entries are copied over and it is
                        // cleared, so no definition is held in two maps.
                        if (m_bizobjDefs.GetType().Equals(m_startUp_bizobjDefs.GetType())) {
                            m_bizobjDefs = m_startUp_bizobjDefs;
                        } else {
                            foreach (DictionaryEntry entry in m_startUp_bizobjDefs) {
                                m_bizobjDefs.Add(entry.Key, entry.Value);
                            }

                            m_startUp_bizobjDefs.Clear();
                        }

                        m_startUp_bizobjDefs = null;
                    }

                    Debug.Assert(m_bizobjDefs != null);
                    return m_bizobjDefs;
                }
            }
        }
        #endregion

        #region SharedIteratorMethods
        /// <summary>
        /// Lists default to a basic source with empty source information.
        /// </summary>
        public IBizObjList createList(string objectType) {
            return createList(SourceType.BasicSource, objectType);
        }
        public IBizObjList createList(SourceType srcType, string objectType) {
            return createList(srcType, "", objectType, null);
        }

        public IBizObjList createList(SourceType srcType, string sourceInfo, string objectType, string listInfo) { 
            IBizObjSource source = createSource(srcType, sourceInfo);
            return source.getList(objectType, listInfo);
        }

        /// <summary>
        /// Builds a set of iterators from the class factory named by iteratorSetName, one per
        /// entry, and caches it under that name. When no such factory exists, the shared empty set
        /// is returned and nothing is cached, so the factory is looked up again on the next call.
        /// </summary>
        public IBizObjIterator getIterator(string iteratorSetName) {
            IBizObjIterator iterSet = s_emptyIterator;
            // TryGetValue sets iterSet to null on a miss, so it is reset to the empty marker,
            // which the next check relies on.
            if (!(m_iterators != null && m_iterators.TryGetValue(iteratorSetName, out iterSet)))
                iterSet = s_emptyIterator;

            if (iterSet == s_emptyIterator) {
                IClassFactory setFactory = Application.currentApp.factories[iteratorSetName];
                if (setFactory != null) {
                    IteratorSet set = new IteratorSet();
                    foreach (string name in setFactory.entries.Keys)
                        set.addIterator((IBizObjIterator)setFactory.createFromNickName(name));
                    if (m_iterators == null)
                        m_iterators = new Dictionary<string, IBizObjIterator>();
                    m_iterators[iteratorSetName] = iterSet = set;
                }
            }
            return iterSet;
        }



        #endregion

        // Members
        #region members
        public static string NullValueIndicatorName = "~NULL";
        /// <summary>
        /// These options are static and set by BizObjXmlOptionsConfigHandler, so they apply to
        /// every manager in the process.
        /// </summary>
        public static bool SuggestAttributesForXML = true;
        public static bool NullAsElementAttribute = false;
        public static bool XmlOutSetOnly = true;
        public static string BizObjCryptoKeyName = "";

        private Script.ScriptManager m_scripts;

        protected IMap m_bizobjDefs = null;

        protected IMap m_startUp_bizobjDefs = null;

        /// <summary>
        /// Type names in definition order; exposed read-only through Definitions.
        /// </summary>
        protected ArrayList m_bizobjTypeNames = new ArrayList();
        /// <summary>
        /// Validator prototypes in registration order; parseValidators scans all of them and later
        /// ones win ties.
        /// </summary>
        protected IList m_validatorPrototypes = new ArrayList();
        protected ICall m_dynamicBizObjRegister = null;


        protected Dictionary<string, IBizObjIterator> m_iterators = null;
        /// <summary>
        /// Shared empty set, used both as the result for unknown iterator sets and as the marker
        /// that a lookup missed.
        /// </summary>
        protected static IBizObjIterator s_emptyIterator = new IteratorSet();

        /// <summary>
        /// Captures the element type of list field types such as "List(Address)"; the greedy group
        /// takes everything up to the last closing parenthesis.
        /// </summary>
        protected static Regex s_bizObjListFieldPattern = new Regex(@"List\s*\((.+)\)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Collects references to types not yet defined during startup; checkConfigStatus throws if
        /// any are left.
        /// </summary>
        private UnknownReferences m_startupUnknownReferences = new UnknownReferences();
        #endregion
        #endregion

        #region ConfigHandlers
        protected class BizObjXmlOptionsConfigHandler : ConfigHandler {
            private BizObjManager m_mgr;
            public BizObjXmlOptionsConfigHandler(BizObjManager mgr) {
                m_mgr = mgr;
            }

            /// <summary>
            /// Reads output options once when the element opens; attributes that are absent fall
            /// back to the defaults shown, and bool.Parse throws on text that is not a boolean.
            /// </summary>
            public override void executeBefore(IConfigElement configInfo) {
                configInfo.checkIllegalAttributes(s_legalAttributes);
                NullValueIndicatorName = configInfo.getAttribute("nullName", "NULL");
                SuggestAttributesForXML = bool.Parse(configInfo.getAttribute("suggestAttributes", "true"));
                NullAsElementAttribute = bool.Parse(configInfo.getAttribute("nullAsElementAttribute", "false"));
                XmlOutSetOnly = bool.Parse(configInfo.getAttribute("setOnly", "true"));
                BizObjCryptoKeyName = configInfo.getAttribute("cryptoKeyName", "");
                Application.currentApp.Log.println(99998,
                    "Defined BizObj Xml Output Options:  nullName={0}, suggestAttributes={1}, nullAsElementAttribute={2}, setOnly={3}, cryptoKeyName={4}",
                    NullValueIndicatorName, SuggestAttributesForXML, NullAsElementAttribute, XmlOutSetOnly, BizObjCryptoKeyName);
            }

            protected static string[] s_legalAttributes = { "nullName", "nullAsElementAttribute", "suggestAttributes", "setOnly", "cryptoKeyName" };

        }

        protected class BizObjConfigHandler : ConfigHandler {
            private BizObjManager m_mgr;
            public BizObjConfigHandler(BizObjManager mgr) {
                m_mgr = mgr;
            }

            /// <summary>
            /// Defines the type and stores its name, or the injection target's, in the context so
            /// nested Field and Method handlers know which definition to extend.
            /// </summary>
            public override void executeBefore(IConfigElement configInfo) {
                configInfo.checkIllegalAttributes(s_legalAttributes);

                string type = configInfo.getAttribute("type");
                string key = configInfo.getAttribute("key");
                string extendsType = configInfo.getAttribute("extends");
                string injects = configInfo.getAttribute("injects");
                Application.globalApp.Log.println(99998, "Defined BizObj {0} which extends {1}", type, extendsType);
                string error = m_mgr.defineBizObjType(type, key, extendsType, injects, configInfo, (string)configInfo.Context["filename"], null);
                // Definition errors are reported through xmlError with the element context; the
                // context value is still set afterwards.
                if (error != null)
                    xmlError(configInfo.Context, error);
                configInfo.Context["bizObjType"] = type == null ? injects : type;
            }

            /// <summary>
            /// Runs after all nested Field and Method elements, so unknown references are resolved
            /// only once the definition is complete.
            /// </summary>
            public override void executeAfter(IConfigElement configInfo) {
                m_mgr.bizobjDefinitionComplete(configInfo.Context["bizObjType"].ToString());
            }

            // metaType marks the business objects a <PaymentProcessor> names (PaymentProcessorConfigPartner).
            protected static string[] s_legalAttributes = { "type", "extends", "key", "injects", "metaType" };
        }

        protected class BizObjMethodConfigHandler : ConfigHandler {
            private BizObjManager enclosingInstance;
            public BizObjMethodConfigHandler(BizObjManager enclosingInstance) {
                this.enclosingInstance = enclosingInstance;
            }

            public override void executeBefore(IConfigElement configInfo) {
                // Attributes outside the legal list come back as name/value pairs and are applied
                // below as decorators of the method field.
                IList decs = configInfo.checkUnknownAttributes(s_legalAttributes);

                string bizObjType = (string)configInfo.Context["bizObjType"];
                string name = configInfo.getAttribute("name");
                string parameters = configInfo.getAttribute("parameters", "");
                // Scripts default to jscript when no language is given.
                string language = configInfo.getAttribute("language", "jscript");

                XmlElement getXml = configInfo.Element.SelectSingleNode("Get") as XmlElement;
                XmlElement setXml = configInfo.Element.SelectSingleNode("Set") as XmlElement;

                string getScript = null;
                string setScript = null;

                // Without Get or Set children, the whole element text is the getter and the method
                // has no setter.
                if (getXml == null && setXml == null)
                    getScript = configInfo.getChildText().Trim();
                else {
                    if (getXml != null)
                        getScript = getXml.InnerText.Trim();
                    if (setXml != null)
                        setScript = setXml.InnerText.Trim();
                }

                // A CDATA wrapper left in the text is stripped: 9 characters for the opening
                // marker and 12 in total once the closing "]]>" is added, e.g. "<![CDATA[x]]>"
                // becomes "x".
                if (getScript != null && getScript.StartsWith("<![CDATA["))
                    getScript = getScript.Substring(9, getScript.Length - 12);
                if (setScript != null && setScript.StartsWith("<![CDATA["))
                    setScript = setScript.Substring(9, setScript.Length - 12);

                string error = enclosingInstance.defineMethod(bizObjType, name, language, getScript, parameters, setScript);
                if (error != null)
                    xmlError(configInfo.Context, error);
                // Decorators are added after the method so the field they name already exists.
                if (decs.Count > 0) {
                    foreach (string[] dec in decs)
                        enclosingInstance.defineFieldDecorator(bizObjType, name, dec[0], dec[1]);
                }
            }

            protected static string[] s_legalAttributes = { "name", "language", "parameters" };
        }

        protected class BizObjFieldConfigHandler : ConfigHandler {
            private BizObjManager m_mgr;
            public BizObjFieldConfigHandler(BizObjManager mgr) {
                m_mgr = mgr;
            }

            public override void executeBefore(IConfigElement configInfo) {
                // Fields attach to the type named by the enclosing BusinessObject element, whether
                // defined or injected.
                string bizObjType = (string)configInfo.Context["bizObjType"];
                IList decs = configInfo.checkUnknownAttributes(s_legalAttributes);

                string name = configInfo.getAttribute("name");
                string defaultValue = null;
                // A NULL child element marks a field with no default value; otherwise the child
                // text, or an empty string, is the default.
                if (configInfo.Element.GetElementsByTagName("NULL").Count == 0) {
                    defaultValue = configInfo.getChildText();
                    if (defaultValue == null)
                        defaultValue = "";
                }

                // Untyped fields are "String" and have no validators by default.
                string type = configInfo.getAttribute("type", "String");
                string validators = configInfo.getAttribute("validator", "");
                string aggregate = configInfo.getAttribute("aggregate", "true");

                string error = m_mgr.defineField(bizObjType, name, type, validators, aggregate, defaultValue, configInfo, (string)configInfo.Context["filename"]);
                if (error != null)
                    xmlError(configInfo.Context, error);

                // Each unknown attribute is applied as a decorator of the new field.
                if (decs.Count > 0) {
                    foreach (string[] dec in decs)
                        m_mgr.defineFieldDecorator(bizObjType, name, dec[0], dec[1]);
                }
            }

            protected static string[] s_legalAttributes = { "name", "type", "validator", "aggregate" };
        }

        protected class FieldValidatorConfigHandler : ConfigHandler {
            private BizObjManager enclosingInstance;
            public FieldValidatorConfigHandler(BizObjManager enclosingInstance) {
                this.enclosingInstance = enclosingInstance;
            }

            /// <summary>
            /// The child text is a class name whose static register method is called with the
            /// current application, so a validator class can register itself.
            /// </summary>
            public override void executeBefore(IConfigElement configInfo) {
                configInfo.checkIllegalAttributes(s_legalAttributes);
                string className = configInfo.getChildText();
                Cmn.callStatic(className, "register", new Type[] { typeof(IApplication) }, Application.currentApp);
            }

            protected static string[] s_legalAttributes = { };
        }

        protected class PatternValidatorConfigHandler : ConfigHandler {
            BizObjManager m_mgr;

            public PatternValidatorConfigHandler(BizObjManager mgr) {
                m_mgr = mgr;
            }
            /// <summary>
            /// Registers a PatternValidator whose regular expression is the pattern attribute;
            /// example, replace and descrip go to its constructor.
            /// </summary>
            public override void executeBefore(IConfigElement configInfo) {
                IApplication app = Application.currentApp;

                configInfo.checkIllegalAttributes(s_legalAttributes);

                string pattern = configInfo.getAttribute("pattern");
                string example = configInfo.getAttribute("example");
                string replace = configInfo.getAttribute("replace");
                string desc = configInfo.getAttribute("descrip");;

                // The replace pattern is checked first and its error reported, but the prototype
                // is still registered.
                string error = app.resMgr.patternErrorMessage(replace);
                if (error != null) {
                    xmlError(configInfo.Context, error + " in replace=\"" + replace + "\"");
                }

                error = m_mgr.registerPrototype(pattern, new PatternValidator(example, replace, desc));
                if (error != null) {
                    xmlError(configInfo.Context, error + " in pattern=\"" + pattern + "\"");
                }

            }

            protected static string[] s_legalAttributes = 
                {"pattern", "example", "replace", "descrip"
                 }; 
        }

        private class DynamicBizObjRegistrationHandler : ConfigHandler {
            private BizObjManager m_mgr;

            public DynamicBizObjRegistrationHandler(BizObjManager mgr) {
                m_mgr = mgr;
            }

            /// <summary>
            /// Only the first child element is used: its tag picks the ICall type from the
            /// "CallTypes" factory, and the element itself configures the call; later children are
            /// ignored.
            /// </summary>
            public override void executeBefore(IConfigElement configInfo) {
                IApplication app = (IApplication)configInfo.Context["app"];
                IClassFactory callTypes = Application.currentApp.factories["CallTypes"];

                foreach (XmlNode subMethod in configInfo.Element.ChildNodes)
                    if (subMethod is XmlElement) {
                        m_mgr.dynamicBizObjRegister = (ICall)callTypes.createFromNickName(subMethod.Name, "DynamicRuleRegister", subMethod);
                        Application.currentApp.Log.println(99999, "DynamicBizObjRegistration enabled to use ICall {0}", subMethod.OuterXml);
                        break;
                    }
            }
        }
        #endregion
    }
    #endregion
}
