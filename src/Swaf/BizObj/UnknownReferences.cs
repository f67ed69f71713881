/*
 * Tracks references to business-object type names that have not been defined yet, so each can be
 * patched once its definition is known or reported as an error. UnknownReferences keys a Hashtable
 * by type name to an UnknownType, which collects one reference object per place that named the
 * type: a field or parent in a bizobj definition (UnknownTypeInBizObj) or an injection
 * (UnknownTypeInjection). fixUnknownReferences asks every reference of the given definition's name
 * to fix itself and then drops that entry. Whatever remains is what Count,
 * HasUnknownObjectReferences and GetUnknownErrorInfo report.
 */
using System.Text;
using System.Collections;
using Swaf.Config;
using Swaf.Resource.Localization;
using Swaf.Resource;

namespace Swaf.BizObj
{
  internal class UnknownReferences
  {
    public void fixUnknownReferences(BizObjManager mgr, BizObjDefinition def)
    {
      // The Hashtable indexer yields null for a missing key, so a definition that nobody referred
      // to leaves the table unchanged.
      UnknownType type = m_unkownTypes[def.Name] as UnknownType;
      if (type != null)
      {
        foreach (IUnknownReference refer in type.References)
        {
          refer.fixReferences(mgr, def);
        }
        // Removing the entry after patching takes the type out of Count and the error text; a
        // second call with the same name then finds nothing and does nothing.
        m_unkownTypes.Remove(def.Name);
      }
    }

    public int Count
    {
      get
      {
        return m_unkownTypes.Count;
      }
    }

    /// <summary>
    /// True only if some pending reference is not an injection reference, so a table holding only
    /// injection references reports false even while Count is above zero.
    /// </summary>
    public bool HasUnknownObjectReferences
    {
      get
      {
        foreach (UnknownType type in m_unkownTypes.Values)
        {
          foreach (IUnknownReference refer in type.References)
          {
            if (!(refer is UnknownTypeInjection))
              return true;
          }
        }
        return false;
      }
    }

    /// <summary>
    /// The first reference to a name creates the UnknownType with this reference and later ones are
    /// appended to it. A null bizObjField marks bizObjDef as extending the type, which
    /// UnknownTypeInBizObj handles as a parent link; location is dereferenced for its line number,
    /// so it must not be null.
    /// </summary>
    public UnknownType addUnknownTypeReference(string typeName, string bizObjDef, string bizObjField, IConfigElement location, string fileName)
    {
      UnknownType unkType = m_unkownTypes[typeName] as UnknownType;
      if (unkType == null)
        m_unkownTypes[typeName] = unkType = new UnknownType(typeName, bizObjDef, bizObjField, fileName, location.LineNumber);
      else
        unkType.addReference(bizObjDef, bizObjField, fileName, location.LineNumber);
      return unkType;
    }

    /// <summary>
    /// Same get-or-create step as the field overload, but records an injection reference for
    /// typeName.
    /// </summary>
    public UnknownType addUnknownTypeReference(string typeName, IBizObjDefinition inject, IConfigElement location, string fileName)
    {
      UnknownType unkType = m_unkownTypes[typeName] as UnknownType;
      if (unkType == null)
        m_unkownTypes[typeName] = unkType = new UnknownType(typeName, inject, fileName, location.LineNumber);
      else
        unkType.addReference(inject, fileName, location.LineNumber);
      return unkType;
    }

    /// <summary>
    /// The text starts with a newline, then each type's header line followed by one tab-indented
    /// line per reference; with no pending types the result is just "\n".
    /// </summary>
    public string GetUnknownErrorInfo()
    {
      StringBuilder sb = new StringBuilder("\n");
      foreach (UnknownType type in m_unkownTypes.Values)
        type.addError(sb);
      return sb.ToString();
    }

    protected IDictionary m_unkownTypes = new Hashtable();
  }

  /// <summary>
  /// Holds one type name and every reference to it in the order added; each constructor seeds
  /// References with the first reference, so the list is never empty.
  /// </summary>
  internal class UnknownType
  {
    public UnknownType(string typeName, string referringBizObj, string referringField, string fileName, int lineNum)
    {
      TypeName = typeName;
      this.References.Add(new UnknownTypeInBizObj(referringBizObj, referringField, fileName, lineNum));
    }

    public UnknownType(string typeName, IBizObjDefinition injectionDef, string fileName, int lineNum)
    {
      TypeName = typeName;
      this.References.Add(new UnknownTypeInjection(injectionDef, fileName, lineNum));
    }

    public void addReference(string referringBizObj, string referringField, string fileName, int lineNum)
    {
      this.References.Add(new UnknownTypeInBizObj(referringBizObj, referringField, fileName, lineNum));
    }

    public void addReference(IBizObjDefinition injectionDef, string fileName, int lineNum)
    {
      this.References.Add(new UnknownTypeInjection(injectionDef, fileName, lineNum));
    }

    public void addError(StringBuilder buff)
    {
      buff.Append("Unknown type ").Append(TypeName).Append(" is referenced by the following:\n");
      foreach (IUnknownReference refer in References)
        refer.addError(buff);
    }

    public string TypeName;
    public IList References = new ArrayList();

  }


  internal class UnknownTypeInBizObj : IUnknownReference
  {
    public UnknownTypeInBizObj(string refBizObj, string refField, string fileName, int lineNum)
    {
      ReferringBizObj = refBizObj;
      ReferringField = refField;
      FileName = fileName;
      LineNum = lineNum;
    }

    /// <summary>
    /// The referring definition is looked up by name in mgr. A null ReferringField means the
    /// reference came from an extends, so the resolved type becomes its parent; otherwise the named
    /// field's sample value, a BizObj or BizObjList, is given the resolved type, and any other
    /// field type throws BaseException.
    /// </summary>
    public void fixReferences(BizObjManager mgr, BizObjDefinition referencedType)
    {
      BizObjDefinition referringObj = mgr.getDefinition(ReferringBizObj) as BizObjDefinition;
      if (ReferringField == null)
      {
        referringObj.setParent(referencedType);
      }
      else
      {
        BizObjField field = referringObj.getField(ReferringField, true) as BizObjField;
        switch (field.BizType)
        {
          case BizFieldType.BizObj:
            ((BaseBizObj) field.SampleValue).setType(referencedType);
            break;
          case BizFieldType.BizObjList:
            ((BaseBizObjList)field.SampleValue).setType(referencedType);
            break;
          default:
            throw new BaseException(string.Format("Bad situation in fixReferences. BizObjField should be a BizObj or BizObj list but is {0}", field.BizType));
        }
      }
    }

    public void addError(StringBuilder buff)
    {
      if (ReferringField != null)
        buff.Append("\tBizobj field '").Append(ReferringBizObj).Append(".").Append(ReferringField).Append("' in config file ").Append(FileName).Append(" on line ").Append(LineNum).Append("\n");
      else
        buff.Append("\tBizobj '").Append(ReferringBizObj).Append("' extends it in config file ").Append(FileName).Append(" on line ").Append(LineNum).Append("\n");
    }

    public string ReferringBizObj;
    public string ReferringField;
    public string FileName;
    public int LineNum;
  }

  internal class UnknownTypeInjection : IUnknownReference
  {
    public UnknownTypeInjection(IBizObjDefinition injectionDef, string fileName, int lineNum)
    {
      InjectionDefinition = injectionDef;
      FileName = fileName;
      LineNum = lineNum;
    }

    /// <summary>
    /// Nothing is patched for an injection, but fixUnknownReferences still removes its type entry
    /// afterward.
    /// </summary>
    public void fixReferences(BizObjManager mgr, BizObjDefinition referencedType)
    {
    }

    public void addError(StringBuilder buff)
    {
      buff.Append("\tBizobj '").Append(InjectionDefinition.Name).Append("' was injected into in config file ").Append(FileName).Append(" on line ").Append(LineNum).Append("\n");
    }

    public IBizObjDefinition InjectionDefinition;
    public string FileName;
    public int LineNum;
  }
}
