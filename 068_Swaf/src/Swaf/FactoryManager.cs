/*
 * Looks up class factories by name in the dictionary given at construction, which is kept as
 * supplied.
 */
using System;
using System.Collections;

namespace Swaf {

public class FactoryManager : MarshalByRefObject, IFactoryManager {

  protected IDictionary m_factories;

  public FactoryManager(IDictionary factories) {
    m_factories = factories;
  }

  public IClassFactory this[string factoryName] {
    get { return (IClassFactory)m_factories[factoryName]; }
  }

}

}
