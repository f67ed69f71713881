/*
 * Records references to business object type names that are not yet defined, grouped by the name
 * they wait for, then resolves or reports them. Each add call files a reference under the type
 * name: it creates an UnknownType the first time a name is seen and appends to it afterwards. A
 * reference records either the referring definition (with a field, if any) or an injected
 * definition, plus the config file name and line. Once a definition with that name exists,
 * fixUnknownReferences hands it to each waiting reference and drops the entry, so Count is the
 * number of names still unresolved. GetUnknownErrorInfo writes one block per remaining name.
 */
using System;
using System.Collections;
using System.Text;

using Swaf.Config;

namespace Swaf.BizObj
{
	/// <summary>
	/// This class keeps track of unknown type references in the system.
	/// </summary>
	internal class UnknownReferences
	{
		/// <summary>
		/// Keyed by the referenced type name; a missing key reads as null, which the lookups below
		/// rely on to tell a new name from a known one.
		/// </summary>
		protected IDictionary m_unkownTypes = new Hashtable();
		
		public UnknownReferences()
		{
		}

		/// <summary>
		/// A name with nothing waiting is a no-op. Removing the entry after the loop means a
		/// repeated call for the same definition finds nothing and fixes nothing twice.
		/// </summary>
		public void fixUnknownReferences (BizObjManager mgr, BizObjDefinition def)
		{
			UnknownType us = m_unkownTypes[def.Name] as UnknownType;
			if (us != null)
			{
				foreach (IUnknownReference u in us.References)
				{
					u.fixReferences (mgr, def);
				}
				m_unkownTypes.Remove (def.Name);
			}
		}

		public int Count
		{
			get{return m_unkownTypes.Count;}
		}
		
		
		/// <summary>
		/// bizObjField is null when bizObjDef extends the unknown type rather than holding a field
		/// of it; fixReferences and addError both branch on that. Only the line number is taken
		/// from location.
		/// </summary>
		public UnknownType addUnknownTypeReference (string typeName, string bizObjDef, string bizObjField, IConfigElement location, string fileName)
		{
			UnknownType us = m_unkownTypes[typeName] as UnknownType;
			if (us == null)
			{
				m_unkownTypes[typeName] = us = new UnknownType (typeName, bizObjDef, bizObjField, fileName, location.LineNumber);
			}
			else
			{
				us.addReference (bizObjDef, bizObjField, fileName, location.LineNumber);
			}
			return us;
		}

		/// <summary>
		/// Records a definition that was injected into the unknown type; resolving it later does no
		/// work beyond dropping the entry.
		/// </summary>
		public UnknownType addUnknownTypeReference (string typeName, IBizObjDefinition inject, IConfigElement location, string fileName)
		{
			UnknownType us = m_unkownTypes[typeName] as UnknownType;
			if (us == null)
			{
				m_unkownTypes[typeName] = us = new UnknownType (typeName, inject, fileName, location.LineNumber);
			}
			else
			{
				us.addReference (inject, fileName, location.LineNumber);
			}
			return us;
		}
		
		
		/// <summary>
		/// With nothing unresolved the result is a lone newline.
		/// </summary>
		public string GetUnknownErrorInfo()
		{
			StringBuilder buff = new StringBuilder ("\n");
			foreach (UnknownType i in m_unkownTypes.Values)
			{
				i.addError (buff);
			}
			return buff.ToString();
		}

	}
	
	/// <summary>
	/// Every constructor adds the first reference, so References is never empty for an entry in the
	/// map.
	/// </summary>
	internal class UnknownType
	{
		public string TypeName;
		public IList References = new ArrayList();
		public UnknownType (string typeName, string referringBizObj, string referringField, string fileName, int lineNum)
		{
			TypeName = typeName;
			References.Add (new UnknownTypeInBizObj (referringBizObj, referringField, fileName, lineNum));
		}
		public UnknownType (string typeName, IBizObjDefinition injectionDef, string fileName, int lineNum)
		{
			TypeName = typeName;
			References.Add (new UnknownTypeInjection (injectionDef, fileName, lineNum));
		}
		public void addReference (string referringBizObj, string referringField, string fileName, int lineNum)
		{
			References.Add (new UnknownTypeInBizObj (referringBizObj, referringField, fileName, lineNum));
		}
		public void addReference (IBizObjDefinition injectionDef, string fileName, int lineNum)
		{
			References.Add (new UnknownTypeInjection (injectionDef, fileName, lineNum));
		}
		
		public void addError (StringBuilder buff)
		{
			buff.Append ("Unknown type ").Append (TypeName).Append (" is referenced by the following:\n");
			foreach (IUnknownReference u in References)
			{
				u.addError (buff);
			}
		}
	}
	
	internal class UnknownTypeInBizObj : IUnknownReference
	{
		public string ReferringBizObj;
		public string ReferringField;
		public string FileName;
		public int LineNum;
		
		public UnknownTypeInBizObj (string refBizObj, string refField, string fileName, int lineNum)
		{
			ReferringBizObj = refBizObj;
			ReferringField = refField;
			FileName = fileName;
			LineNum = lineNum;
		}
		/// <summary>
		/// A null field means the referring definition extends the resolved type, so the type
		/// becomes its parent; otherwise the field's sample object or list is retyped. Any other
		/// field kind throws BaseException.
		/// </summary>
		public void fixReferences (BizObjManager mgr, BizObjDefinition referencedType)
		{
			BizObjDefinition referringDef = mgr.getDefinition (ReferringBizObj) as BizObjDefinition;
			if (ReferringField == null)
			{
				referringDef.setParent (referencedType);
			}
			else
			{
				BizObjField field = referringDef.getField (ReferringField, true) as BizObjField;
				switch (field.BizType)
				{
					case BizFieldType.BizObj   : ((BaseBizObj)field.SampleValue).setType(referencedType); break;
					case BizFieldType.ObjList  : ((BaseBizObjList)field.SampleValue).setType(referencedType); break;
					default : throw new BaseException (String.Format ("Bad situation in fixReferences. BizObjField should be a BizObj or BizObj list but is {0}", field.BizType));
				}
			}
		}
			
		public void addError (StringBuilder buff)
		{
			if (ReferringField != null)
			{
				buff.Append ("\tBizobj field '").Append (ReferringBizObj).Append (".").Append (ReferringField).Append ("' in config file ").Append (FileName).Append (" on line ").Append (LineNum).Append ("\n");
			}
			else
			{
				buff.Append ("\tBizobj '").Append (ReferringBizObj).Append ("' extends it in config file ").Append (FileName).Append (" on line ").Append (LineNum).Append ("\n");
			}
		}
	}
	internal class UnknownTypeInjection : IUnknownReference
	{
		public IBizObjDefinition InjectionDefinition;
		public string FileName;
		public int LineNum;
		
		public UnknownTypeInjection (IBizObjDefinition injectionDef, string fileName, int lineNum)
		{
			InjectionDefinition = injectionDef;
			FileName = fileName;
			LineNum = lineNum;
		}
		/// <summary>
		/// Nothing to patch for an injection.
		/// </summary>
		public void fixReferences (BizObjManager mgr, BizObjDefinition referencedType)
		{
		}
		public void addError (StringBuilder buff)
		{
			buff.Append ("\tBizobj '").Append (InjectionDefinition.Name).Append ("' was injected into in config file ").Append (FileName).Append (" on line ").Append (LineNum).Append ("\n");
		}
	}
	
		
}
