using System;
using System.Collections;
using System.Xml;
using System.Text;
using System.ComponentModel;
using System.IO;
using Swaf;
using Swaf.Logging;
using Swaf.Container;
using Swaf.BizObj.fieldValidator;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Swaf.BizObj
{
	[Serializable]
	public abstract class BaseBizObj : IBizObj, ICustomTypeDescriptor
	{
		/// <summary>
		/// Names of the system values (dirty bits, validated bits, new and deleted state) that
		/// getXml writes when getSysVals is set, as attributes or as elements depending on
		/// BizObjManager.SuggestAttributesForXML.
		/// </summary>
		public static string DirtyFlagName = "_dirty";
		public static string ValidatedFlagName = "_validated";
		public static string IsNewFlagName = "_new";
		public static string IsDeletedFlagName = "_delete";

	
	/// <summary>
	/// Maps field names to BizObjField entries, and each field's BizObjIndex picks its bit in
	/// DirtyFlags and ValidatedFlags. setType and changeType replace it without touching stored
	/// values or bits.
	/// </summary>
	protected IBizObjDefinition m_bizObjType;
	public abstract bool containsSingleField(string fieldName);
	protected abstract void removeValue(string fieldName);

	public abstract bool isNew {get; set;}

	public abstract bool isDeleted {get;set;}
	/// <summary>
	/// Bit sets indexed by BizObjIndex. clearDirtyFlags and setAllFieldsDirty change DefaultValue
	/// after clearing, so the value a bit reports when it was never set explicitly follows that
	/// default.
	/// </summary>
	protected abstract BitFlags DirtyFlags {get;}
	protected abstract BitFlags ValidatedFlags {get;}

	/// <summary>
	/// getSingleName with extra arguments is used only by the params overload of get, for a
	/// single-segment name on a field that is not a BizObjList. Every other read uses the plain
	/// overload.
	/// </summary>
	protected abstract bool isSingleFieldSet(string singleName);
	protected abstract object getSingleName(string singleName);
	protected abstract object getSingleName(string singleName, object[] extra);
	protected abstract void putSingleName(string singleName, object val, object extraInfo, bool shouldValueBeFieldType);
	protected abstract object createPlatformTypeInstance(BizObjField field, object val);
	
	
	/// <summary>
	/// Filled lazily from the current application's "BizObjBizFieldTypes" factory on the first read
	/// of BizObjFieldFactory. resetFactoryReferences drops it so that the next read fetches it
	/// again.
	/// </summary>
	private static IClassFactory s_bizObjFieldFactory = null;

	public BaseBizObj(IBizObjDefinition bizObjType)
		{
		m_bizObjType = bizObjType;
		}
	public void setType(IBizObjDefinition bizObjType)
		{
		m_bizObjType = bizObjType;
		}
	public static IClassFactory BizObjFieldFactory
		{
		get {
			if (s_bizObjFieldFactory == null)
				{
				s_bizObjFieldFactory = Application.currentApp.factories ["BizObjBizFieldTypes"];
				}
			return s_bizObjFieldFactory;
			}
		}
	public static void resetFactoryReferences()
		{
		s_bizObjFieldFactory = null;
		}

    /// <summary>
    /// Decorator info that getXml passes to get when no other is given. getXml(string) uses it
    /// unless the options contain deco(...).
    /// </summary>
    public static string DefaultFieldDecoInfo
        {
        get { return "ExternalUntrusted"; }
        }

    /// <summary>
    /// Returns the same text as getXml("public") through the Xml property, so every call walks the
    /// fields and builds a new XML string.
    /// </summary>
    public override string ToString ()
		{
		return this.Xml;
		}

	#region IBizObj Members
    
	public abstract object Clone ();
	public abstract IEnumerator GetEnumerator ();
	public IBizObjDefinition type
		{
		get {return m_bizObjType;}
		}
	public bool isKindOf (string typeName)
		{
		return m_bizObjType.isKindOf (typeName);
		}
	/// <summary>
	/// Gives the same answer as containsField. For deep names this resolves the nested container,
	/// which may create it.
	/// </summary>
	public bool canUseField (string name)
		{
		return containsField (name);
		}
	/// <summary>
	/// Only the definition is swapped. Stored values and flag bits stay and are then read through
	/// the new definition's BizObjIndex values.
	/// </summary>
	public virtual void changeType (string typeName)
		{
		m_bizObjType = Application.currentApp.bizObjMgr.getDefinition (typeName);
		}

	public bool isFieldSet (string fieldName)
		{
		bool ret = true;

		if (NameAddress.isSingleAddress(fieldName))
			{
            ret = this.isSingleFieldSet(fieldName);
			}
		else
			{
			object f = get (NameAddress.getAllButLast(fieldName));
			if (f is IBizObj)
				{
				ret = ((IBizObj)f).isFieldSet (NameAddress.getLastAddress (fieldName));
				}
			}
		return ret;
		}

	/// <summary>
	/// Single names are removed from storage directly. For deep names only a nested IBizObj gets
	/// the last segment removed; any other intermediate value is left alone. No dirty or validated
	/// bits change here.
	/// </summary>
	public void unsetField (string fieldName)
		{
        if (NameAddress.isSingleAddress(fieldName))
			{
			removeValue(fieldName);
            return;
			}

		object f = get (NameAddress.getAllButLast (fieldName));
		if (f is IBizObj)
			{
			((IBizObj)f).unsetField (NameAddress.getLastAddress (fieldName));
			}
		}



	public object get (string name, params object [] p)
			{
		object ret = null;
		string fieldName = NameAddress.getFirstAddress (name);
		if (!Cmn.IsEmpty (fieldName))
			{

        // The first segment is compared case-sensitively, so "_keyValue.x" also returns the whole
        // key and the remainder is ignored.
        if (string.Compare(fieldName, "_keyValue", false) == 0)
            {
            return this.KeyValue;
            }


			BizObjField field = m_bizObjType.Fields [fieldName] as BizObjField;
			if (field != null)
				{
				// Extra arguments reach storage only for a single-segment name on a non-list
				// field. List fields and deep names read the stored value without them.
				bool fIsSingleName = NameAddress.isSingleAddress (name);
				if (fIsSingleName && field.BizType != BizFieldType.BizObjList)
					{
					ret = getSingleName (fieldName, p);
					}
				else
					{
					ret = getSingleName (fieldName);
					// A text read from the database into a field of a container type becomes that container.
					if (ret is string && field.SampleValue is INameAddressSupport && field.BizType == BizFieldType.NetClass)
						putSingleName (fieldName, ret = createPlatformTypeInstance (field, ret), null, true);
					}

				if (field.HasStandInDecorators)
					{
					bool fCreateInstance = true;

					foreach (IDecorator d in field.Decorators.Values)
						{
						if (d.IsStandin)
							{
							// Cast is necessary, because relies on proper class
							if (d is IBizObjDecorator)
								{
								((IBizObjDecorator)d).get (this, field, ref ret, p, ref fCreateInstance);
								}
							}
						}
					if (fCreateInstance)
						{
						ret = createPlatformTypeInstance(field, ret);
						}
					}

				// Containers get the remaining path and the extra arguments; for a single name this is
				// still called, so containers must accept an empty or null remainder.
				if (ret is INameAddressSupport)
					{
					// Example: get("addr.city", p) with a container in "addr" returns
					// container.get("city", p), while get("addr") returns container.get(null).
					ret = fIsSingleName ? ((INameAddressSupport)ret).get (null) : ((INameAddressSupport)ret).get (NameAddress.getRemainingAddress (name), p);
					}
				}
			else
				{
				throw new BadBizObjFieldException (m_bizObjType.Name, fieldName, "Bad field name");
				}
			}
		else
			{
			// An empty first segment resolves to the object itself.
			ret = this;
			}

		return ret;
		}


	/// <summary>
	/// Forwards to get unchanged, including the extra arguments.
	/// </summary>
	public object getItem (string  name, params object [] p)
		{
		return get (name, p);
		}

	/// <summary>
	/// The getter passes no extra arguments, and the setter uses the two-argument put, so no
	/// extraInfo reaches the decorators or storage.
	/// </summary>
	public object this[string name]
	{
		get { return get(name); }
		set { put(name, value); }
	}

	public void put(string name, object val)
		{
		string f = NameAddress.getFirstAddress (name);
		if (f != null)
			{
			BizObjField fld = m_bizObjType.Fields [f] as BizObjField;
			if (fld != null)
				{
				if (NameAddress.isSingleAddress (name))
					{
					bool fShouldValueBeFieldType = true;
					if (fld.HasStandInDecorators)
						{
						foreach (IDecorator d in fld.Decorators.Values)
							{
							if (d.IsStandin)
								{
								// Cast is necessary, because relies on proper class
								if (d is IBizObjDecorator)
									{
									((IBizObjDecorator)d).put (this, fld, ref val, null, ref fShouldValueBeFieldType);
									}
								}
							}
						}
					putSingleName (f, val, null, fShouldValueBeFieldType);
					// Clearing the validated bit makes the next validate check the new value
					// again, because validate skips fields whose bit is set.
					DirtyFlags.setBit (fld.BizObjIndex, true);
					ValidatedFlags.setBit (fld.BizObjIndex, false);
					}
				else
					{
					// The trailing "." makes get use the single-field path for the first segment,
					// returning the container rather than resolving further.
					// A container field that is no business object (a FlexiMap) answers null to "" and is taken itself.
					INameAddressSupport obj = (get (f + ".") ?? getSingleName (f)) as INameAddressSupport;
					// When neither read yields a container, the rest of the address is not written
					// anywhere.
					if (obj != null)
						{
						string name2 =  NameAddress.getRemainingAddress (name);
						obj.put (name2, val);
						
						// A nested IBizObj or IBizObjList leaves this field's dirty bit as it was.
						// isDirty on a deep name asks a nested IBizObj directly instead of this
						// bit.
						if (!(obj is IBizObj) && !(obj is IBizObjList)) // other complex types might be enumerated
							{
							DirtyFlags.setBit (fld.BizObjIndex, true);
							}
						}

					// After a deep write, the decorators receive the container itself as the
					// value, and their result is stored back under the first segment.
					if (fld.HasStandInDecorators)
						{
						val = obj;
						bool fShouldValueBeFieldType = true;
						foreach (IDecorator d in fld.Decorators.Values)
							{
							if (d.IsStandin)
								{
								// Cast is necessary, because relies on proper class
								if (d is IBizObjDecorator)
									{
									((IBizObjDecorator)d).put (this, fld, ref val, null, ref fShouldValueBeFieldType);
									}
								}
							}
						putSingleName (f, val, null, fShouldValueBeFieldType);
						}
					}
				}
			else
				{
				throw new BadBizObjFieldException (m_bizObjType.Name, f, "Bad field name");
				}
			}
		}
	/// <summary>
	/// Throws BadBizObjFieldException with the validator messages when validation fails. Otherwise
	/// it stores the converted value. An unknown single name does nothing.
	/// </summary>
	public void putValidated (string name, object newValue)
		{
		if (NameAddress.isSingleAddress(name))
			{
			BizObjField fld = m_bizObjType.Fields [name] as BizObjField;
			if (fld != null)
				{
				object [] ret = validateAndConvert (fld, newValue);
				if (ret [0] != null)
					{
					throw new BadBizObjFieldException (this, name, (string)ret [0]);
					}
				// put clears the validated bit, so the bit can be set only after it; reversing the
				// two steps would leave the field unvalidated.
				put(name, ret [1]);
				DirtyFlags.setBit (fld.BizObjIndex, true);
				ValidatedFlags.setBit (fld.BizObjIndex, true);
				}
			}
		else
			{
            try {
                string name2 = NameAddress.getAllButLast(name);
                // The trailing "." makes get return the container at the parent address instead of
                // resolving into it.
                object o = get(name2 + ".");
                if (o is IBizObj)
                    {
                    ((IBizObj)o).putValidated(NameAddress.getLastAddress(name), newValue);
                    }
                else if (o is Swaf.Container.INameAddressSupport)
                    {
                    // For a non-IBizObj container the value is put into the container under the
                    // last segment.
                    ((Swaf.Container.INameAddressSupport)o).put(NameAddress.getLastAddress(name), newValue);
                    }
                else
                    {
                    throw new BadBizObjFieldException(m_bizObjType.Name, name, "Invalid name address to use. Not all elements support deep names as they should");
                    }
                }
            catch (BadBizObjFieldException) { throw; }
            catch (Exception e)
                {
                // The format arguments are in the order type name, address, message, matching {0},
                // {1} and {2}.
                Application.globalApp.Log.write("Bad deep name, '{1}', used on bizobj type '{0}'. Exception: {2}", m_bizObjType.Name, name, e.Message);
                throw new BadBizObjFieldException(m_bizObjType.Name, name, "Invalid name address to use. Not all elements support deep names as they should");
                }
			}
		}
	/// <summary>
	/// One or more fields did not pass validation if the return is a list with >0 elements
	/// For the elements in the return, if the fieldValidationStatus was "invalid", then the explanation says why...
	/// If the status was valid, then we are "suggesting" how the invalid value can be corrected.
	/// </summary>
	public List<ValidationError> validate ()
		{
		// Stays null when nothing fails, so a fully valid object returns null and not an empty
		// list.
		List<ValidationError> ret = null;
		object [] response = null;
		foreach (BizObjField f in m_bizObjType.Fields.Values)
			{
			if (!ValidatedFlags.getBit(f.BizObjIndex))
				{
				// A nested object or list never set on this object holds only its defaults; types
				// that nest each other (an article's author's contact's address type is an article)
				// would otherwise be created and validated without end.
				if ((f.BizType == BizFieldType.BizObj || f.BizType == BizFieldType.BizObjList) && !isFieldSet (f.Name))
					continue;
				object v = get (f.Name);
				if (v is IBizObj)
					{
					// Errors of nested objects and list members are merged without a validated bit
					// being set for the container field itself, so they are revisited on every
					// call.
					ret = combine (ret, ((IBizObj)v).validate ());
					}
				else if (v is IBizObjList)
					{
					foreach (IBizObj w in (IBizObjList)v)
						{
						ret = combine (ret, w.validate ());
						}
					}
				else
					{
					// The returned pair holds an error message or null and the converted value,
					// and the value is written back only if it differs from the stored one.
					response = validateAndConvert (f, get (f.Name));
					if (response [0] != null)
						{
						if (ret == null)
							{
							ret = new List<ValidationError> ();
							}
						// The error keeps the value as it stood after the conversion attempt, so
						// callers can show what was checked.
						ret.Add (new ValidationError (type.Name, f.Name, response[0].ToString(), response[1]));
						}
					else
						{
						// Traces: stored "5", converted int 5, types differ, so put. Stored int 5,
						// converted int 5, CompareTo is 0, so no put. Both null, so no put. Same
						// non-comparable instance, so no put; a different instance, so put. Same
						// comparable type with CompareTo not 0, so put. Converted null over a
						// non-null value, so put(null).
						bool fCompareNotSameOrNotEqual = true; // put unconditionally by default
						if (response [1] != null || v == null) // valid for target to be null but not useful to put a null on a null
							{
							if (response [1] == null ||  v == null || (response[1].GetType () == v.GetType ()))
								{
								if (response[1] == null || v == null || !(response [1] is IComparable) || ((IComparable)response [1]).CompareTo (v) == 0)
									{
									if (!(response [1] is IComparable))
										{
										fCompareNotSameOrNotEqual = (!(response [1] == v));
										}
									else
										{
										fCompareNotSameOrNotEqual = false;
										}
									}
								}
							}
						if (fCompareNotSameOrNotEqual)
							{
							put (f.Name, response [1]);
							}
						// The write-back through put has just cleared this bit, so it has to be
						// set after it.
						ValidatedFlags.setBit (f.BizObjIndex, true);
						}
					}
				}
			}
		return ret;
		}
	/// <summary>
	/// Appends l2 into l1 in place and returns l1. When one side is null, the other list instance
	/// itself is returned and may be extended by later calls.
	/// </summary>
	protected List<ValidationError> combine (List<ValidationError> l1, List<ValidationError> l2)
		{
		if (l1 == null && l2 != null)
			{
			return l2;
			}
		if (l1 != null && l2 == null)
			{
			return l1;
			}
		if (l1 == null && l2 == null)
			{
			return null;
			}
		l1.AddRange (l2);
		return l1;
		}

	/// <summary>
	/// Names that getField does not resolve are ignored. Only this object's bit changes, never one
	/// of a nested object.
	/// </summary>
	public void setFieldValidated (string name, bool state)
		{
		IBizObjField f = this.type.getField(name, true);
		if (f != null)
			{
			ValidatedFlags.setBit (f.BizObjIndex, state);
			}
		}

	/// <summary>
	/// Reads only this object's dirty bits. A deep write into a nested IBizObj does not set the
	/// parent's bit, so that change is not seen here.
	/// </summary>
	public bool isDirty ()
		{
		return DirtyFlags.AnySet;
		}
	
	/// <summary>
	/// Example: for "addr.city" where "addr" holds an IBizObj, the answer comes from
	/// addr.isDirty("city"). For any other container it is the dirty bit of "addr", which a deep
	/// put into such a container sets.
	/// </summary>
	public bool isDirty (string name)
		{
		bool ret = false;

		if (NameAddress.isSingleAddress(name))
			{
			BizObjField fld = m_bizObjType.getField(name, true) as BizObjField;
			if (fld != null)
				{
				ret = DirtyFlags.getBit (fld.BizObjIndex);
				}
			}
		else
			{
			object obj = get (NameAddress.getFirstAddress (name));
			if (obj is IBizObj)
				{
				ret = ((IBizObj)obj).isDirty (NameAddress.getRemainingAddress (name));
				}
			else
				{
				BizObjField fld = m_bizObjType.getField(NameAddress.getFirstAddress(name), true) as BizObjField;
				if (fld != null)
					{
					ret = DirtyFlags.getBit (fld.BizObjIndex);
					}
				}
			}
		return ret;
		}
	/// <summary>
	/// Recurses only into BizObj fields, not into lists, so objects inside a list keep their dirty
	/// bits.
	/// </summary>
	public void clearDirtyFlags ()
		{
		DirtyFlags.Clear ();
		DirtyFlags.DefaultValue = false; //all fields are clean.
		foreach (BizObjField f in this.type.FieldList)
			{
			// Only sub-objects already made: getting an unset one makes it, endlessly when the types form a cycle.
			if (f.BizType == BizFieldType.BizObj && isFieldSet (f.Name))
				{
				((IBizObj)get(f.Name)).clearDirtyFlags ();
				}
			}
		}
	/// <summary>
	/// Does not recurse, so nested objects keep their own dirty state.
	/// </summary>
	public void setAllFieldsDirty ()
		{
		this.DirtyFlags.Clear ();
		this.DirtyFlags.DefaultValue = true; //all fields are dirty.
		}

	/// <summary>
	/// Names that do not resolve to a BizObjField are ignored, and deep names are not resolved.
	/// </summary>
	public void setDirtyFlag(string fieldName, bool val)
		{
		BizObjField fld = m_bizObjType.Fields[fieldName] as BizObjField;
		if (fld != null)
			{
			DirtyFlags.setBit(fld.BizObjIndex, val);
            }
		}

	/// <summary>
	/// Returns the failure instead of throwing it, and null when the value passes. Nothing is
	/// stored. The "no such field" result covers an unknown single name and also a deep name whose
	/// parent is not an IBizObj.
	/// </summary>
	public BadBizObjFieldException validateField(string name, object newValue)
		{
		if (NameAddress.isSingleAddress(name))
			{
			BizObjField fld = m_bizObjType.Fields [name] as BizObjField;
			if (fld != null)
				{
				object [] ret = validateAndConvert (fld, newValue);
				if (ret [0] != null)
					{
					return new BadBizObjFieldException (this, name, (string)ret [0]);
					}
				return null;
				}
			}
		else
			{
			IBizObj o = get (NameAddress.getAllButLast (name)) as IBizObj;
			if (o != null)
				{
				return o.validateField (NameAddress.getLastAddress (name), newValue);
				}
			}
		return new BadBizObjFieldException (this, name, "no such field");
		}

	public void swap (IBizObj that)
		{
		}

	/// <summary>
	/// Same as the full overload with DefaultFieldDecoInfo as the decorator info passed to get.
	/// </summary>
	public string getXml (string name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
		{
        return getXml(name, DefaultFieldDecoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
        }

    /// <summary>
    /// none skips the field, attrib writes it as an attribute of the object's element, and element
    /// writes it as a child element.
    /// </summary>
    protected enum BasicFieldWriteOption { none, attrib, element };

    protected BasicFieldWriteOption calcFieldWriteOption(IBizObjField fld, IDecorator d, bool dirtyOnly, bool setOnly)
        {
        IBizObjXmlOutFormatter formatter = null;
        return calcFieldWriteOption(fld, d, dirtyOnly, setOnly, out formatter);
        }

    /// <summary>
    /// A "format" decorator takes the formatter nickname from the field's "xmlOutFmt" decorator. An
    /// Element formatter gives element, any other non-Default formatter gives attrib, and a Default
    /// or missing formatter falls through to the rules below while still being returned through
    /// optionalFormatter.
    /// </summary>
    protected BasicFieldWriteOption calcFieldWriteOption(IBizObjField fld, IDecorator d, bool dirtyOnly, bool setOnly, out IBizObjXmlOutFormatter optionalFormatter)
        {
        IBizObjXmlOutFormatter formatter = null;
        optionalFormatter = null;
        if (d != null && String.Compare("format", d.Value) == 0) 
            {
            // Formatting is a bolt-on, implemented as a decorator, so the object
            // packages have no hard dependencies on formatters.
            IDecorator df = fld.Decorators["xmlOutFmt"] as IDecorator;
            IClassFactory factory = Application.currentApp.factories["BizObjXmlOutFormatters"];
            if (factory != null)
                { 
                formatter = factory.createFromNickName(df.Value, fld) as IBizObjXmlOutFormatter;
                optionalFormatter = formatter;
                if (formatter != null && formatter.FormatterType != BizObjXmlOutFormatterType.Default)
                    {
                    if (formatter.FormatterType == BizObjXmlOutFormatterType.Element)
                        {
                        return BasicFieldWriteOption.element;
                        }
                    return BasicFieldWriteOption.attrib;
                    }
                }
            }
        
        BasicFieldWriteOption basicPropertyReadWriteOption = BasicFieldWriteOption.none;
		// Operator precedence makes the test below read as: "always", or else (not a list, or a
		// list with a decorator) and the dirty and set filters. So "always" bypasses the filters,
		// and a list field without a decorator gives none.
		if (d != null && String.Compare ("none", d.Value) == 0)
			{
            return basicPropertyReadWriteOption;
			}

		// The previous flag should override all below...

		if ((d != null 
			&& String.Compare ("always", d.Value) == 0) 
			|| (fld.BizType != BizFieldType.BizObjList 
			 || fld.BizType == BizFieldType.BizObjList && (d != null  && String.Compare ("none", d.Value) != 0))
			&& (!dirtyOnly ||  dirtyOnly && isDirty (fld.Name))			// filter through parms regardless
			&& (!setOnly || setOnly && isFieldSet (fld.Name)))
			{
			
			// If we are to suggest that attributies be used for scalar valued basic input fields, we do so
			// unless there is another decorator directive in effect. If we are to suggest that attributes be used, then
			// none of the fields will be output by the fields section, unless a field has the decorator set to "element",
			// or "always"
			// All BizObjList and BizObj fields always respond to "none" and "always" becase they are not eligible for
			// encoding as attributes.

			if ((!BizObjManager.SuggestAttributesForXML 
				|| d != null) 
				&& (d == null || !d.Value.StartsWith("attrib"))
				|| fld.BizType != BizFieldType.NetClass)
					{
					basicPropertyReadWriteOption = BasicFieldWriteOption.element;
					}
					else if (fld.BizType == BizFieldType.NetClass)
					{
					basicPropertyReadWriteOption = BasicFieldWriteOption.attrib;
					}
			}

        return basicPropertyReadWriteOption; // default
        }
	

	/// <summary>
	/// With a null xmlOut, an indented writer over a StringWriter is created and the finished text
	/// is returned. Otherwise output goes to the caller's writer and null is returned. newOnly,
	/// getBasic, getObjs and getILists are only passed on to nested getXml calls here.
	/// </summary>
	public string getXml (string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
		{
		StringWriter sw = null;
		bool fSelfManeged = false;
		if (xmlOut == null)
			{
			sw = new StringWriter ();
			xmlOut = new XmlTextWriter (sw);
			fSelfManeged = true;
			xmlOut.Formatting = Formatting.Indented;
			}

		// The second, element-writing loop runs only when this is true. A single named field that
		// calcFieldWriteOption sends to element turns it on.
		bool basicProperitesUseElements = !BizObjManager.SuggestAttributesForXML;
		bool hidden = false;

		if (name == null || name.Equals (""))
			{
			name = m_bizObjType.Name;
			}
		// writeStartElement
		xmlOut.WriteStartElement (name);


		// Write simple properties as sub-element nodes

		string val = null;
		object oval = null;
		// Attributes have to be written right after the start element and before any text or
		// child, so this pass comes first.
		foreach (IBizObjField fld in m_bizObjType.OrderedFields)
			{
			IDecorator d = (IDecorator) fld.Decorators  ["xmlOut"];

            // *****
            // Note: this must be maintained in synch with bottom common code (just below the BasicFieldWrite loop)

		    BasicFieldWriteOption basicPropertyReadWriteOption = calcFieldWriteOption (fld, d, dirtyOnly, setOnly);
			
		       if (basicPropertyReadWriteOption == BasicFieldWriteOption.element)
				{
				if (fld.Name.Length > 0) 
					{
					basicProperitesUseElements = true;
					}
				else
					{
					// A field with an empty name is never written as an attribute or element. Its
					// value becomes the text of the object's element.
					hidden = true;
					}
				}
			else if (basicPropertyReadWriteOption == BasicFieldWriteOption.attrib)
				{
				// The value is read with the decorator info as an extra argument. A null value is
				// written as BizObjManager.NullValueIndicatorName.
				oval = get (fld.Name, decoInfo);
				if (oval != null)
			        {
			        val = oval.ToString ();
			        }
				else
			        {
			        val = BizObjManager.NullValueIndicatorName;
			        }
				if (fld.Name.Length > 0)
					{
					xmlOut.WriteAttributeString (fld.Name, val);
					}
				else
					{
					hidden = true;
					}
				}
			}

		// The system properties may contain attributes the override everything so set attributes now if applicable

		if (getSysVals && BizObjManager.SuggestAttributesForXML)
		    {
		    xmlOut.WriteAttributeString (DirtyFlagName, DirtyFlags.getArrayInfo ());
    		xmlOut.WriteAttributeString (ValidatedFlagName, ValidatedFlags.getArrayInfo ());
    		xmlOut.WriteAttributeString (IsNewFlagName, this.isNew.ToString ());
    		xmlOut.WriteAttributeString (IsDeletedFlagName, this.isDeleted.ToString ());
		    }

		// If the fields containing "" (empty string) were hidden, then out it as a node. Note: we dont do it with
		// an attribute, because the node is of no name as used. ""="value' is a little nasty to look at.

		if (hidden == true)
		    {
		    // get("") returns this object rather than the nameless field, so the stored value is
		    // read directly.
		    object hiddenVal = getSingleName ("");
		    if (hiddenVal != null)
		        {
		        xmlOut.WriteString (hiddenVal.ToString ());
		        }
		    }

		// Write complex properties as sub-element nodes

		IBizObj objval = null;
		IBizObjList ilistval = null;

		if (basicProperitesUseElements)
			{
			foreach (IBizObjField fld in m_bizObjType.OrderedFields)
				{
				if (fld.Name.Length != 0)		// ignore fields hidden becuase they have an empty ("") name
					{
				    IDecorator d = (IDecorator) fld.Decorators  ["xmlOut"];    
				    // A "hidden" decorator on a list field makes the list write itself with an
				    // empty name.
				    bool hideFieldFlag = d != null ? d.Value.Equals("hidden") : false;
				    IBizObjXmlOutFormatter formatter = null;
				    BasicFieldWriteOption basicPropertyReadWriteOption = calcFieldWriteOption (fld, d, dirtyOnly, setOnly, out formatter);

					// outer if false means the decorator was SuggestiveAttribs and the overridden by other decorator
					// directives typically...

					if (basicPropertyReadWriteOption == BasicFieldWriteOption.element) // override all flags for complex fields
						{
						if (fld.BizType == BizFieldType.BizObj)
							{
							try
								{
								// The first read, with decorator info, only tests the kind of
								// value. An IBizObj is then read again without it. A
								// BadBizObjFieldException becomes a CriticalError element holding
								// the field name.
								object oo = get (fld.Name, decoInfo);
								if (oo is IBizObj)
								    {
    								objval = (IBizObj) get (fld.Name);
    								// With dirtyOnly set, a clean sub-object is left out entirely,
    								// not written as an empty element.
    								if (!dirtyOnly || (dirtyOnly && objval.isDirty ()))	// response to filter before kick-off
    									{
    									objval.getXml (fld.Name, decoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
    							    	}
								    }
								else if (oo != null)
								    {
								    xmlOut.WriteElementString (fld.Name, oo.ToString ());
								    }
								}
							catch (BadBizObjFieldException) 
								{
								xmlOut.WriteElementString ("CriticalError", fld.Name);
								}
							}
						else if (fld.BizType == BizFieldType.BizObjList)
							{
							try
								{
								object oo = get (fld.Name, decoInfo);
								if (oo is IBizObjList)
    								{
    								ilistval = (IBizObjList) get (fld.Name);
    								// Empty lists write nothing at all.
    								if (ilistval.numElements > 0)
    									{
    									ilistval.getXml (hideFieldFlag ? ""  : fld.Name, decoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);	
    							    	}
								    }
								else if (oo != null)
								    {
								    xmlOut.WriteElementString (fld.Name, oo.ToString ());
								    }
							    }
							catch (BadBizObjFieldException) 
								{
								xmlOut.WriteElementString ("CriticalError", fld.Name);
								}
							}
						else
							{
							oval = get (fld.Name, decoInfo);
							if (oval != null)
								{
								val = oval.ToString ();
								}
							else
								{
								val = BizObjManager.NullValueIndicatorName;
								}
							if (oval != null)
								{
							    // These decorator values are compared case-insensitively:
							    // rawElement writes val unescaped, cdata wraps it in a CDATA
							    // section, and format hands it to the formatter.
							    if (d != null && (string.Compare(d.Value, "rawElement", true) == 0))
							        {
							        xmlOut.WriteStartElement(fld.Name);
							        xmlOut.WriteRaw(val);
							        xmlOut.WriteEndElement();
							        }
							    else if (d != null && (string.Compare(d.Value, "cdata", true) == 0))
							        {
							        xmlOut.WriteStartElement(fld.Name);
							        xmlOut.WriteCData(val);
							        xmlOut.WriteEndElement();
							        }
							    else if (d != null && (string.Compare(d.Value, "format", true) == 0) && (formatter != null))
							        {
							        formatter.Format(xmlOut, val);
							        }
							    else
							        {
							        xmlOut.WriteElementString(fld.Name, val);
							        }
								}
							else
							    {
							    // A null value is written as the field element holding either an
							    // empty child named by NullValueIndicatorName or that name as an
							    // attribute set to "true", depending on
							    // BizObjManager.NullAsElementAttribute.
							    xmlOut.WriteStartElement(fld.Name);
	        					if (!BizObjManager.NullAsElementAttribute)
	        						{
	        						xmlOut.WriteStartElement(val);
	        						xmlOut.WriteEndElement();
	        					    }
	        					else
	        					    {
	        					    xmlOut.WriteAttributeString(val, "true");
	        					    }
	        					xmlOut.WriteEndElement();
							    }
							}
						}
					}
				}
			}

		if (getSysVals && !BizObjManager.SuggestAttributesForXML)
		    {
		    xmlOut.WriteElementString (DirtyFlagName, DirtyFlags.getArrayInfo ());
    		xmlOut.WriteElementString (ValidatedFlagName, ValidatedFlags.getArrayInfo ());
    		xmlOut.WriteElementString (IsNewFlagName, this.isNew.ToString ());
    		xmlOut.WriteElementString (IsDeletedFlagName, this.isDeleted.ToString ());
		    }


		// writeEndElement
		xmlOut.WriteEndElement ();

		// The writer is closed before the StringWriter is read, so all output is flushed into the
		// returned text.
		if (fSelfManeged)
			{
			xmlOut.Close ();
			sw.Close ();
			return sw.ToString ();
			}

		return null;
		}
	/// <summary>
	/// With no key fields the result is null, with one key field it is that field's value, and with
	/// more it is a CompositeComparable holding the values in KeyFields order.
	/// </summary>
	public object KeyValue
		{
		get
			{
			if (m_bizObjType.KeyFields.Count == 0)
				{
				return null;
				}
			else if (m_bizObjType.KeyFields.Count == 1)
				{
				return get (((BizObjField)m_bizObjType.KeyFields[0]).Name);
				}
			else
				{
				CompositeComparable v = new CompositeComparable ();
				object o;
				foreach (BizObjField fld in m_bizObjType.KeyFields)
					{
					o = get (fld.Name);
					v.Add (o);
					}
				return v;
				}
			}
		}

	public virtual IBizObj Reference 
	    {
	    get { return this; }
	    }

	#endregion

	#region IFieldDecoratedContainer Members

	/// <summary>
	/// Returns null when the field or the named decorator is missing.
	/// </summary>
	public IDecorator getFieldDecoration (string fieldName, string decoratorName)
		{
		BizObjField fld = m_bizObjType.getField(fieldName, true) as BizObjField;
		IDecorator ret = null;
		if (fld != null)
			{
			ret = fld.Decorators [decoratorName] as IDecorator;
			}
		return ret; // may be null
		}

	#endregion

	#region INameAddressSupport Members

	/// <summary>
	/// A null name gives false. Example: "addr.city" checks that "addr" is a field, resolves its
	/// container (which may create it) and asks that container about "city". A non-container value
	/// gives false.
	/// </summary>
	public bool containsField (string name)
		{
		if (name == null) return false;
		if (NameAddress.isSingleAddress (name))
			{
			return m_bizObjType.Fields.Contains (name);
			}
		string fname = NameAddress.getFirstAddress (name);
		if (m_bizObjType.Fields.Contains (fname))
			{
			INameAddressSupport o = get (fname + ".") as INameAddressSupport;
			if (o == null)
				{
				return false;
				}
			return o.containsField (NameAddress.getRemainingAddress (name));
			}
		return false;
		}

	/// <summary>
	/// Works like put(name, val) but passes extraInfo on. In the deep branch the container is
	/// fetched with get(f), no dirty bit is set for the deep write, and the decorators receive the
	/// original val with null extraInfo.
	/// </summary>
	public void put (string nameAddress, object val, object extraInfo)
		{
		string f = NameAddress.getFirstAddress (nameAddress);
		if (f != null)
			{
			BizObjField fld = m_bizObjType.Fields [f] as BizObjField;
			if (fld != null)
				{
				if (NameAddress.isSingleAddress (nameAddress))
					{
					bool fShouldValueBeFieldType = true;
					if (fld.HasStandInDecorators)
						{
						foreach (IDecorator d in fld.Decorators.Values)
							{
							if (d.IsStandin)
								{
								// Cast is necessary, because relies on proper class
								if (d is IBizObjDecorator)
									{
									((IBizObjDecorator)d).put (this, fld, ref val, extraInfo, ref fShouldValueBeFieldType);
									}
								}
							}
						}

					this.putSingleName (f, val, extraInfo, fShouldValueBeFieldType);
					DirtyFlags.setBit (fld.BizObjIndex, true);
					ValidatedFlags.setBit (fld.BizObjIndex, false);
					}
				else
					{
					INameAddressSupport obj = get (f) as INameAddressSupport;
					if (obj != null)
						{
						obj.put (NameAddress.getRemainingAddress (nameAddress), val, extraInfo);
						}

					if (fld.HasStandInDecorators)
						{
						bool fShouldValueBeFieldType = true;
						foreach (IDecorator d in fld.Decorators.Values)
							{
							if (d.IsStandin)
								{
								// Cast is necessary, because relies on proper class
								if (d is IBizObjDecorator)
									{
									((IBizObjDecorator)d).put (this, fld, ref val, null, ref fShouldValueBeFieldType);
									}
								}
							}

						putSingleName (f, val, extraInfo, fShouldValueBeFieldType);
						}
					}
				}
			else
				{
				throw new BadBizObjFieldException (m_bizObjType.Name, f, "Bad field name");
				}
			}
		}

	/// <summary>
	/// getXml reaches the params overload through here with the decorator info as the single
	/// argument. A null argument becomes a one-element array holding null.
	/// </summary>
	public object get (string nameAddress, object oneArg)
		{
		return get (nameAddress, new object [] {oneArg});
		}
	/// <summary>
	/// Unlike the params overload, "_keyValue" matches only as the whole address, and containers
	/// always receive the rest of the address. There is no single-name or list distinction and no
	/// conversion of text into a container.
	/// </summary>
	public object get (string nameAddress)
		{
        if (string.Compare (nameAddress, "_keyValue", false) == 0)
            {
            return this.KeyValue;
            }
		
		object ret = null;
		string fieldName = NameAddress.getFirstAddress (nameAddress);
		if (!Cmn.IsEmpty (fieldName))
			{
			BizObjField field = m_bizObjType.Fields [fieldName] as BizObjField;
			if (field != null)
				{
				ret = getSingleName (fieldName);

				if (field.HasStandInDecorators)
					{
					bool fCreateInstance = true;
					foreach (IDecorator d in field.Decorators.Values)
						{
						if (d.IsStandin)
							{
							// Cast is necessary, because relies on proper class
							if (d is IBizObjDecorator)
								{
								((IBizObjDecorator)d).get (this, field, ref ret, null, ref fCreateInstance);
								}
							}
						}
					if (fCreateInstance)
						{
						ret = createPlatformTypeInstance(field, ret);
						}
					}

				if (ret is INameAddressSupport)
					{
					ret = ((INameAddressSupport)ret).get (NameAddress.getRemainingAddress (nameAddress));
					}
				}
			else
				{
				throw new BadBizObjFieldException (m_bizObjType.Name, fieldName, "Bad field name");
				}
			}
		else
			{
			ret = this;
			}
		return ret;
		}

	public bool isGetOnly
		{
		get {return false;}
		}
	public Swaf.Container.XmlSerializationSupport SerializationSupport
	    {
	    get { return XmlSerializationSupport.AsElement; }
	    }

	public string Xml
		{
		get
		    {
		    return getXml ("public");
		    }
		}

	/// <summary>
	/// "public" or "all" sets the defaults only when the options start with it. Every other keyword
	/// is found anywhere, case-sensitively, and can only turn a flag on. Example: "all dirtyOnly
	/// name(Order)" writes everything, including system values, for dirty fields under the root
	/// element "Order".
	/// </summary>
	public string getXml (string options)
		{
		// Accepts pattern language as to what to include and not.  Patterns:
		// "setOnly", "dirtyOnly", "newOnly", "all" / "listProperties", "basicProperties", "objproperties" (contradictory to say basicproperities+objproperties; all already contains everything.)
		// deco(name of decoToLookFor), default is externalUnTrusted
		// name(publicName) for setting topmost element
		Regex deco = new Regex (@"deco\((\w+)\)");
		string decoChoice = DefaultFieldDecoInfo;
		Match m = deco.Match (options);
		if (m.Success)
		    {
		    decoChoice = m.Groups [1].Value;
		    }

	    Regex name = new Regex (@"name\((\w+)\)");
	    string objectAsName = "";
	    m = name.Match (options);
	    if (m.Success)
	        {
	        objectAsName = m.Groups [1].Value;
	        }
		
		bool setOnly, dirtyOnly, newOnly, basicProperties, objProperties, listProperties, sysProperties;
		// defaults:
		if (options.IndexOf ("public") == 0)
		    {
		    // In "public" mode the setOnly filter follows the global BizObjManager.XmlOutSetOnly
		    // setting.
		    setOnly = BizObjManager.XmlOutSetOnly;
		    dirtyOnly = false;
		    newOnly = false;
		    basicProperties = true;
		    objProperties = true;
		    listProperties = true;
		    sysProperties = false;
		    }
		else if (options.IndexOf ("all") == 0)
		    {
		    setOnly = false;
		    dirtyOnly = false;
		    newOnly = false;
		    basicProperties = true;
		    objProperties = true;
		    listProperties = true;
		    sysProperties = true;
		    }
		else
		    {
		    setOnly = false;
		    dirtyOnly = false;
		    newOnly = false;
		    basicProperties = false;
		    objProperties = false;
		    listProperties = false;
		    sysProperties = false;
		    }
		if (options.IndexOf ("setOnly") != -1)
		    {
		    setOnly = true;
		    }
		if (options.IndexOf ("dirtyOnly") != -1)
		    {
		    dirtyOnly = true;
		    }
		if (options.IndexOf ("newOnly") != -1)
		    {
		    newOnly = true;
		    }
		if (options.IndexOf ("basicProperties") != -1)
		    {
		    basicProperties = true;
		    }
		if (options.IndexOf ("objProperties") != -1)
		    {
		    objProperties = true;
		    }
		if (options.IndexOf ("listProperties") != -1)
		    {
		    listProperties = true;
		    }
		if (options.IndexOf ("sysProperties") != -1)
		    {
		    sysProperties = true;
		    }
		// An empty objectAsName makes the full overload use the type name as the element name.
		return getXml (objectAsName, decoChoice, setOnly, dirtyOnly, newOnly, basicProperties, objProperties, listProperties, sysProperties, null);
		}

	#endregion


	// Convenience functions

	protected internal object [] validateAndConvert (BizObjField field, object newValue)
		{
		StringBuilder errb = new StringBuilder ();
		if (field.BizType == BizFieldType.NetClass)
			{
			if (field.SampleValue != null)
				{
				Type t = field.SampleValue.GetType ();
				}
			
			if (field.Validators != null)
				{
				// Validators receive the string form of the value, so non-string values are
				// checked as their ToString text.
				string val = newValue == null ? null : newValue.ToString ();
				string response;
				FieldValidator validator;
				
				for (int i = 0; i < field.Validators.Count; i++)
					{
					validator = (FieldValidator)field.Validators [i];
					response = validator.validateNoThrow (this, field.Name, val);
					if (response != null)
						{
						errb.Append (response);
						// A message is followed by ";" unless it comes from the last validator.
						// Example: with three validators where the first two fail, the result is
						// "m0;m1;".
						if (i < field.Validators.Count - 1) errb.Append (";");
						}
					}
				}
			// Conversion runs only after every validator has passed. A container result is
			// unwrapped with get(null), and an exception during conversion becomes the error text.
			if (errb.Length == 0) // could have been set during validation...(but its not effective to do conversion before rest of validation is complete...)
				{
				try
					{
					newValue = createPlatformTypeInstance(field, newValue);
					if (newValue is INameAddressSupport)
						{
						newValue = ((INameAddressSupport)newValue).get (null);
						}
					}
				catch (Exception)
					{
					errb.AppendFormat ("Not valid format for field;", field.Name);
					}
				}
			}
		else if (field.BizType == BizFieldType.BizObj)
			{
			if (newValue is IBizObj)
				{
				if (field.SampleValue != null) 
					{
					// Only the type names are compared, against the sample value's type. A BizObj
					// field with no sample value, or a value that is not an IBizObj, passes.
					if (((IBizObj)field.SampleValue).type.Name.CompareTo (((IBizObj)newValue).type.Name) != 0)
						{
						errb.Append (string.Format ("Type mismatch: expected {0}, found {1}",
							((IBizObj)field.SampleValue).type.Name, ((IBizObj)newValue).type.Name));
						}
					}
				}
			}
		object [] ret = new object [2];
		ret [0] = errb.Length == 0 ? null : errb.ToString ();
		ret [1] = newValue;
		return ret;
		}

	/// <summary>
	/// val must be null or a string here, because String.CompareTo(object) throws ArgumentException
	/// for other types. A value equal to NullValueIndicatorName is stored as null. No dirty or
	/// validated bits are changed.
	/// </summary>
	protected void putSingleNameProcessed (BizObjField field, object val, string extraInfo)
		{
		if (BizObjManager.NullValueIndicatorName.CompareTo (val) == 0)
			{
			val = null;
			}
		bool fShouldValueBeFieldType = true;
		if (field.HasStandInDecorators)
			{
			foreach (IDecorator d in field.Decorators.Values)
				{
				if (d.IsStandin)
					{
					// Cast is necessary, because relies on proper class
					if (d is IBizObjDecorator)
						{
						((IBizObjDecorator)d).put (this, field, ref val, extraInfo, ref fShouldValueBeFieldType);
						}
					}
				}
			}
		if (val != null)
			{
			// Conversion is skipped when the decorators cleared fShouldValueBeFieldType or when
			// the value already has the field's platform type.
			if (fShouldValueBeFieldType && val.GetType () != field.PlatformType)
				{
				val = createPlatformTypeInstance (field, val);
				}
			}
		putSingleName (field.Name, val, extraInfo, fShouldValueBeFieldType);
		}

	#region ICustomTypeDescriptor Members

	/// <summary>
	/// Passing true (noCustomTypeDesc) makes TypeDescriptor use default reflection instead of
	/// calling back into this implementation, which would recurse.
	/// </summary>
	AttributeCollection ICustomTypeDescriptor.GetAttributes ()
		{
			return TypeDescriptor.GetAttributes (this, true);
		}

	string ICustomTypeDescriptor.GetClassName ()
		{
			return TypeDescriptor.GetClassName (this, true);
		}

	string ICustomTypeDescriptor.GetComponentName ()
		{
			return TypeDescriptor.GetComponentName (this, true);
		}

	TypeConverter ICustomTypeDescriptor.GetConverter ()
		{
			return TypeDescriptor.GetConverter (this, true);
		}

	EventDescriptor ICustomTypeDescriptor.GetDefaultEvent ()
		{
			return TypeDescriptor.GetDefaultEvent (this, true);
		}

	PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty ()
		{
			return null;
		}

	object ICustomTypeDescriptor.GetEditor (Type editorBaseType)
		{
			return TypeDescriptor.GetEditor (this, editorBaseType, true);
		}

	EventDescriptorCollection ICustomTypeDescriptor.GetEvents ()
		{
			return TypeDescriptor.GetEvents (this, true);
		}

	EventDescriptorCollection ICustomTypeDescriptor.GetEvents (Attribute[] attributes)
		{
			return TypeDescriptor.GetEvents (this, attributes, true);
		}

	PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties ()
		{
			return ((ICustomTypeDescriptor)this).GetProperties (new Attribute [0]);
		}

	/// <summary>
	/// Builds one BizObjPropertyDescriptor per field of the definition, in Fields.Values order. The
	/// attributes filter is not applied.
	/// </summary>
	PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties (Attribute[] attributes)
		{
		PropertyDescriptor [] pds = new PropertyDescriptor [m_bizObjType.Fields.Count];
		int i = 0;
		foreach (BizObjField fld in m_bizObjType.Fields.Values)
			{
			pds [i++] = new BizObjPropertyDescriptor (fld, this);
			}
		return new PropertyDescriptorCollection (pds);
		}

	object ICustomTypeDescriptor.GetPropertyOwner (PropertyDescriptor pd)
		{
		return this;
		}

	#endregion

	}
}
