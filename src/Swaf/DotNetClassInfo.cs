using System;
using System.Collections;
using System.Collections.Generic;

using Swaf.Container;
namespace Swaf
{
  /// <summary>
  /// Describes how to build one registered type: by constructor, by static factory, or from a
  /// cached default value.
  /// </summary>
  public class DotNetClassInfo
  {
    protected string m_fullname;
    private IDictionary m_customProperties;
    protected string m_nickname;  // this is only used in classFactory so no need to make this mutable
    protected object m_defaultValue;
    private object m_defaultCtorParam;
    protected string m_staticFactoryMethod;
    private bool m_mutable;
    private bool m_triedToCreateDefault = false;
    private bool m_isBasic = false;

    private static ExpirationManager m_expirer;

    public DotNetClassInfo(string fullName, string nickName, bool mutable, string staticFactoryMethod, object ctorParam, bool isBasic)
    {
      m_nickname = nickName;
      m_fullname = fullName;
      m_mutable = mutable;
      m_staticFactoryMethod = staticFactoryMethod;
      m_defaultCtorParam = ctorParam;
      m_isBasic = isBasic;
    }

    public virtual object create(params object[] ctorParams)
    {
      // A database null stays DBNull: the data formatters build row keys with it and test the result for DBNull.
      if (ctorParams.Length == 1 && ctorParams[0] is DBNull)
        return ctorParams[0];
      object obj = null;
      object[] newArgs = null;
      // Null arguments are typed as object when the constructor or factory overload is looked up.
      Type[] argTypes = new Type[ctorParams.Length];
      for (int i = 0; i < ctorParams.Length; i++)
        if (ctorParams[i] == null)
          argTypes[i] = typeof(object);
        else
          argTypes[i] = ctorParams[i].GetType();

      if (newArgs == null)
        newArgs = ctorParams;

      if (StaticFactoryMethod != null && StaticFactoryMethod != "")
      {
        // For Parse with no input, a clone of the default value (or a shared immutable default) is
        // used before any constructor is called.
        if (StaticFactoryMethod == "Parse")
        {
          if (newArgs.Length == 0 || newArgs[0] == null)
          {
            if (cloneable)
              obj = ((ICloneable)m_defaultValue).Clone();
            else if (!m_mutable)
              obj = m_defaultValue;

            if (obj == null)
              obj = Cmn.callCtor(fullName, argTypes, newArgs);
          }
          else
          {
            // PATCH ALERT
            if (m_defaultValue is DateTime && newArgs[0] is DateTime)
              obj = newArgs[0];
            else
            {
              // XSD passes all times with a time zone, whereas DateTime is dumb.  So make sure to convert it to a string
              // for the time being, so this can work right
              argTypes[0] = typeof(string);
              // Non-DateTime input goes to Parse as text, and the original argument array is
              // changed in place.
              newArgs[0] = newArgs[0].ToString();
            }
          }
        }

        if(obj == null)
          obj = Cmn.callStatic(fullName, StaticFactoryMethod, argTypes, newArgs);
      }
      else if (ctorParams.Length == 0)
      {
        // With no arguments, a cloneable default is cloned and an immutable default is shared; a
        // mutable non-cloneable type falls through to the constructor.
        if (cloneable)
          obj = ((ICloneable)m_defaultValue).Clone();
        else if( !m_mutable)
          obj = m_defaultValue;
      }
      else if (fullName == "System.String")
      {
        if (ctorParams.Length > 0)
        {
          // A null argument to a string type gives null rather than a constructor call.
          if (ctorParams[0] == null)
            return null;

          obj = ctorParams[0].ToString();
        }
        else
          obj = "";
      }
      else if (fullName == "System.Object")
      {
        obj = new Object();
      }
      if(obj == null)
        obj = Cmn.callCtor(fullName, argTypes, newArgs);

      // Objects that can expire are registered with one shared ExpirationManager, created lazily.
      if (obj is IExpireNode)
      {
        if (m_expirer == null)
          m_expirer = new ExpirationManager();

        m_expirer.addItem((IExpireNode)obj);
      }

      return obj;
    }

    public void addCustomProperty(string name, string value)
    {
      CustomProperties[name] = value;
    }
    public bool IsBasic
    {
      get
      {
        return m_isBasic;
      }
      set
      {
        m_isBasic = value;
      }
    }

    public string fullName
    {
      get
      {
        return m_fullname;
      }
    }
    public IDictionary CustomProperties
    {
      get
      {
        if (m_customProperties == null)
          m_customProperties = new Hashtable();
        return m_customProperties;
      }
    }


    public string nickName
    {
      get
      {
        return m_nickname;
      }
    }

    // Note: setter not likely to be called past ctor phase 
    // Not likely to be called in a thread safe manner
    public object defaultValue
    {
      get
      {
        // m_triedToCreateDefault is only set by the setter, so the getter keeps retrying
        // construction until that happens.
        if (m_triedToCreateDefault == false)
        {
          try
          {
            Type[] types;
            object[] args;

            // we want to create a new instance of object for the caller unless it's mutable
            if (!m_mutable)
            {
              // System.String is immutable but has a ctor so we cannot assume that immutable == no ctor - but a ctor means a new instance ALWAYS
              if (String.Compare("system.string", m_fullname, true) != 0)
              {
                types = m_defaultCtorParam == null ? new Type[0] : new Type[] { m_defaultCtorParam.GetType() };
                args = m_defaultCtorParam == null ? new object[0] : new object[] { m_defaultCtorParam };
                m_defaultValue = Cmn.callCtor(m_fullname, types, args);
              }
              else
              {
                if( m_defaultCtorParam == null)
                  m_defaultValue = "";
                else
                  m_defaultValue = m_defaultCtorParam.ToString();
              }
            }
            else
            {
              types = m_defaultCtorParam == null ? new Type[0] : new Type[] { m_defaultCtorParam.GetType() };
              args = m_defaultCtorParam == null ? new object[0] : new object[] { m_defaultCtorParam };
              m_defaultValue = Cmn.callCtor(m_fullname, types, args);
            }
          }
          catch (Exception)
          {
          }
        }
        return m_defaultValue;
      }
      set
      {
        // The setter builds a new instance from value through a one-argument constructor, and a
        // null value throws here.
        Type[] types = new Type[] { value.GetType() };
        object[] args = new object[] { value };
        // note: we are calling here so we don't have to require ICloneable for the default value
        m_defaultValue = Cmn.callCtor(m_fullname, types, args);
        m_triedToCreateDefault = true;
      }
    }
    public bool cloneable
    {
      get
      {
        bool isIt = false;
        if (defaultValue != null)
          isIt = defaultValue is ICloneable;
        return isIt;
      }
    }

    public string StaticFactoryMethod
    {
      get
      {
        return m_staticFactoryMethod;
      }
    }
    public bool mutable
    {
      get
      {
        return m_mutable;
      }
    }
    /// <summary>The "displayName" custom property of the item, or its nickname when it has none.</summary>
    public string DisplayName
    {
      get
      {
        object name = CustomProperties["displayName"];
        return name == null ? nickName : name.ToString();
      }
    }
  }
}
