/*
 * Keeps a registry of DotNetClassInfo entries, keyed case-insensitively by nickname, and builds
 * objects from it. Entries are added either by class name, with a nickname that can be derived
 * from that name, or by prototype object. Objects are created by exact nickname through the
 * IClassFactory view returned by CreateOnlyFactory, or by createFromPattern. createFromPattern
 * treats every nickname as a pattern and uses the first entry whose pattern matches the whole
 * input. entries exposes the registry read-only.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Swaf
{
  public class ClassFactory : MarshalByRefObject
  {
    protected IDictionary m_classRegistryByNickName;
    protected IClassFactory m_createOnly;
    protected string m_factoryName;

    public ClassFactory()
      : this("<<Un-named factory>>")
    {
    }

    public ClassFactory(string factoryName)
    {
      m_factoryName = factoryName;
      // The case-insensitive hash code provider and comparer make "Widget" and "widget" the same
      // key.
      IDictionary d = new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());

      m_classRegistryByNickName = d;
      m_createOnly = new CreateOnlyFactoryImpl(this);
    }

    #region Support for IClassFactory that allows multiple interfaces to a single ClassFactory

    protected internal class CreateOnlyFactoryImpl : MarshalByRefObject, IClassFactory
    {
      protected internal ClassFactory m_factory;
      public CreateOnlyFactoryImpl(ClassFactory factory)
      {
        m_factory = factory;
      }

      public string Name
      {
        get
        {
          return m_factory.Name;
        }
      }
      public object createFromNickName(string nickName, params object[] createParams)
      {
        try
        {
          // An unknown nickname falls through to the exception below, which has no inner cause; a
          // failure while constructing is wrapped together with the number of registered entries.
          DotNetClassInfo classInfo = m_factory.classFromNickName(nickName);
          if (classInfo != null)
            return classInfo.create(createParams);
        }
        catch (Exception ex)
        {
          throw new ClassFactoryCreateException(m_factory.Name, nickName, ex, m_factory.entries.Count);
        }

        throw new ClassFactoryCreateException(m_factory.Name, nickName);
      }

      public object createFromPattern(string pattern, params object[] createParams)
      {
        return m_factory.createFromPattern(pattern, createParams);
      }

      public IDictionary entries
      {
        get
        {
          return m_factory.entries;
        }
      }
    }
    #endregion

    public string Name
    {
      get
      {
        return m_factoryName;
      }
    }

    /////////////////////////////////////////////////////////////////////////
    public IDictionary entries
    {
      get
      {
        return new Container.ReadOnlyDictionary(m_classRegistryByNickName);
      }
    }

    /////////////////////////////////////////////////////////////////////////
    public IClassFactory CreateOnlyFactory
    {
      get
      {
        return m_createOnly;
      }
    }

    /////////////////////////////////////////////////////////////////////////
    public virtual DotNetClassInfo add(string fullyQualifiedClassName, string uniqueName)
    {
      return add(fullyQualifiedClassName, uniqueName, null, true, null);
    }

    /////////////////////////////////////////////////////////////////////////
    public DotNetClassInfo add(string fullname, string nickname, object ctorparam, bool mutable, string staticFactoryMethod)
    {
      return add(fullname, nickname, ctorparam, mutable, staticFactoryMethod, false);
    }

    public DotNetClassInfo add(string fullname, string nickname, object ctorparam, bool mutable, string staticFactoryMethod, bool isBasic)
    {
      if (nickname == null)
      {
        // fullname may be qualified by assembly name (we need to remove it)
        int pos = fullname.IndexOf(",");

        if (pos == -1)
          nickname = fullname.Substring(fullname.LastIndexOf('.') + 1);
        else
        {
          string noAssemblyName = fullname.Substring(0, pos);
          nickname = noAssemblyName.Substring(noAssemblyName.LastIndexOf(".") + 1).Trim();
        }
      }

      DotNetClassInfo ci = new DotNetClassInfo(fullname, nickname, mutable, staticFactoryMethod, ctorparam, isBasic);
      // Assigning through the indexer replaces any entry already under this nickname, unlike the
      // prototype overload below, which throws on a duplicate.
      m_classRegistryByNickName[nickname] = ci;
      return ci;
    }

    public DotNetClassInfo add(string nickname, object prototype)
    {
      if (m_classRegistryByNickName[nickname] != null)
        throw new Exception(String.Format("Class '{0}' already exists in class factory with nickName {1}", 
          ((DotNetClassInfo)m_classRegistryByNickName[nickname]).fullName, 
          nickname));

      // The prototype becomes the entry's constructor parameter, and its short type name, without
      // a namespace, is recorded as the class name.
      DotNetClassInfo ci = new DotNetClassInfo(prototype.GetType().Name, nickname, true, null, prototype, false);
      m_classRegistryByNickName[nickname] = ci;
      return ci;
    }

    public object createFromPattern(string info, params object[] extraInfo)
    {
      object created = null;
      // Entries are tried in Hashtable enumeration order, which does not follow insertion order;
      // the first full match ends the search.
      foreach (DotNetClassInfo ptrn in m_classRegistryByNickName.Values)
      {
        try
        {
          Match m = Application.currentApp.resMgr.matches(ptrn.nickName, info);
          // Requiring the match length to equal the input length means the match starts at
          // position 0 and covers every character, so a pattern that matches only part of the text
          // is skipped.
          if (m.Success && m.Length == info.Length)
          {
            // A pattern with capture groups passes the Match itself and the extra-argument array
            // as two constructor arguments; a pattern without groups passes the extra arguments
            // directly.
            if (m.Groups.Count > 1)
              created = ptrn.create(new object[] { m, extraInfo });
            else
              created = ptrn.create(extraInfo);
            break;
          }
        }
        catch (Exception ex)
        {
          // Any failure, in matching or in constructing, stops the search and is rethrown with the
          // factory name and the input. When nothing matches, the result is null.
          throw new ClassFactoryCreateException(m_factoryName, info, ex);
        }
      }
      return created;
    }

    public DotNetClassInfo classFromNickName(string nickName)
    {
      // A nickname that is not in the registry gives null.
      return (DotNetClassInfo)m_classRegistryByNickName[nickName];
    }
  }////////////////////////////////////////////////////////////////////////
}
