/*
 * Wraps another IMethodCallMessage and forwards every property and method to it unchanged, so the
 * wrapper can stand wherever a method call message is expected while reporting exactly what the
 * wrapped message reports.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting.Messaging;

namespace Swaf.Remoting
{
  public class FlexiTypeMethodCallMessage : IMethodCallMessage
  {
    /// <summary>
    /// The wrapped message; the constructor stores it without a null check, so with null here every
    /// member throws NullReferenceException when used.
    /// </summary>
    protected IMethodCallMessage m_inner;

    public FlexiTypeMethodCallMessage(IMethodCallMessage inner)
      : base()
    {
      m_inner = inner;
    }

    #region IMethodCallMessage Members

    /// <summary>
    /// Indexes follow the wrapped message: InArgs and GetInArg cover only in-arguments, while Args
    /// and GetArg below cover all of them.
    /// </summary>
    public object GetInArg(int argNum)
    {
      return m_inner.GetInArg(argNum);
    }

    public string GetInArgName(int index)
    {
      return m_inner.GetInArgName(index);
    }

    public int InArgCount
    {
      get
      {
        return m_inner.InArgCount;
      }
    }

    public object[] InArgs
    {
      get
      {
        return m_inner.InArgs;
      }
    }

    #endregion

    #region IMethodMessage Members

    public int ArgCount
    {
      get
      {
        return m_inner.ArgCount;
      }
    }

    public object[] Args
    {
      get
      {
        return m_inner.Args;
      }
    }

    public object GetArg(int argNum)
    {
      return m_inner.GetArg(argNum);
    }

    public string GetArgName(int index)
    {
      return m_inner.GetArgName(index);
    }

    public bool HasVarArgs
    {
      get
      {
        return m_inner.HasVarArgs;
      }
    }

    public System.Runtime.Remoting.Messaging.LogicalCallContext LogicalCallContext
    {
      get
      {
        return m_inner.LogicalCallContext;
      }
    }

    public System.Reflection.MethodBase MethodBase
    {
      get
      {
        return m_inner.MethodBase;
      }
    }

    public string MethodName
    {
      get
      {
        return m_inner.MethodName;
      }
    }

    public object MethodSignature
    {
      get
      {
        return m_inner.MethodSignature;
      }
    }

    public string TypeName
    {
      get
      {
        return m_inner.TypeName;
      }
    }

    public string Uri
    {
      get
      {
        return m_inner.Uri;
      }
    }

    /// <summary>
    /// Returns whatever dictionary the wrapped message returns, so entries added through it go to
    /// that dictionary.
    /// </summary>
    public IDictionary Properties
    {
      get
      {
        return m_inner.Properties;
      }
    }

    #endregion
  }
}
