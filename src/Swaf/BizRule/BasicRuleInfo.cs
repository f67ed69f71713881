/*
 * Holds one rule's name, call object, call distance, decorators and catalog properties. Decorators
 * are kept by name in a Hashtable created on the first addDecorator; until then, every instance
 * reports the same shared read-only empty dictionary. Expiration and expiration read and write the
 * same field.
 */
using System.Collections;
using Swaf.Container;
using Swaf.Call;

namespace Swaf.BizRule
{
      /// <summary>
      /// Basic class representing info about a rule.  Most likely to be used to maintain an map of rule names and info about them (class, distance, decorations about the method being done).
      /// If you are add decorators to the RuleInfo object, make sure the Decorator has been registered with the rule manager via the registerDecoratorPrototype.
      /// Then just call addDecorator to attach it.
      /// </summary>
      public class BasicRuleInfo : IRuleInfo, ICatalogItem
      {
              
              protected ICall m_callInfo;
              protected string m_name;
              protected CallDistanceType m_distance;
              protected IDictionary m_decorators;
              protected bool m_hasStandins = false;
              protected string m_expiration;
              /// <summary>
              /// Catalog fields start as empty strings; m_expiration starts as null.
              /// </summary>
              private string m_searchPath = string.Empty;
              private string m_key = string.Empty;
              private string m_catalogName = string.Empty;


              public BasicRuleInfo(ICall callInfo, string name, CallDistanceType distance)
              {
                    m_callInfo = callInfo;
                    m_name = name;
                    m_distance = distance;
              }

              public ICall CallInfo
              { get { return m_callInfo;  } }


              public string Expiration
              {
                    get { return m_expiration; }
                    set { m_expiration = value; }
              }

              #region IRuleInfo Members

              public string Name
              { get { return m_name; } }

              public CallDistanceType CallDistance
              { get { return m_distance; } }

              public IDictionary Decorators
              {
                    get 
                    {
                          if (m_decorators != null)
                          {
                                return m_decorators;
                          }

                          // Returns the shared empty instance, so callers never receive null.
                          return s_emptyDecorators;
                    }
              }

              public bool hasStandinDecorators
              {
                    get { return m_hasStandins;  }
              }

              public void addDecorator(IDecorator d)
              {
                    if (m_decorators == null)
                    {
                          m_decorators = new Hashtable();
                    }


                    // A decorator whose name is already present replaces the earlier one.
                    m_decorators[d.Name] = d;

                    if (d.IsStandin)
                    {
                          m_hasStandins = true; 
                    }
              }

              #endregion


              /// <summary>
              /// Wraps an empty Hashtable and is shared by every instance without decorators.
              /// </summary>
              static private IDictionary s_emptyDecorators = new ReadOnlyDictionary(new Hashtable());
              #region ICatalogItem Members

              public string catalogName
              {
                  get
                  {
                      return this.m_catalogName;
                  }
                  set
                  {
                      this.m_catalogName = value;
                  }
              }

              public string key
              {
                  get
                  {
                      return this.m_key;
                  }
                  set
                  {
                      this.m_key = value;
                  }
              }

              /// <summary>
              /// Uses the same backing field as Expiration, so setting either changes both.
              /// </summary>
              public string expiration
              {
                  get
                  {
                      return this.m_expiration;
                  }
                  set
                  {
                      this.m_expiration = value;
                  }
              }

              public string searchPath
              {
                  get
                  {
                      return this.m_searchPath;
                  }
                  set
                  {
                      this.m_searchPath = value;
                  }
              }

              public bool isCacheable
              {
                  get
                  {
                      // Every rule info reports itself as cacheable.
                      return true;
                  }
              }

              #endregion

        }
}
