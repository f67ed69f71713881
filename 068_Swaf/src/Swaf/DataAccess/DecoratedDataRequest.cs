/*
 * Wraps a data request built from a catalog XML element with decorators chosen by that element's
 * attributes. Construction creates the main request through the DataRequestTypes factory, using
 * the element name as nickname, then creates one decorator for each attribute whose name is a
 * DarDecorators nickname. execute runs each qualifying decorator's preExecute, then the main
 * request, then each postExecute. get adds result formatting and postFormat on top, so get yields
 * formatted results while execute yields the raw response.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections;
using Swaf;
using Swaf.Container;

namespace Swaf.DataAccess
{
	/// <summary>This implementation takes the data, as built from XML metadata based on the catalog structure,
	/// and wraps (decorates) the request by way of the <see cref="IDarDecorator"/> interface, allowing
	/// prepartion and post processing of the request to take place around the main <see cref="IDataRequest"/>.</summary>
	public class DecoratedDataRequest : IDataRequest, INameAddressSupport, System.Collections.IEnumerable
	{
        protected XmlElement m_req = null;
		protected IDataRequest m_mainDataRequest = null;
		protected IList m_decorators = null;
	    /// <summary>
	    /// The factory is first asked with the NameInfo itself; if that throws for any reason, it
	    /// is asked again with the location and entry names joined into one string, and an error
	    /// from that second attempt propagates.
	    /// </summary>
	    public DecoratedDataRequest(XmlElement req, XmlCatalogContainerNode.NameInfo nameInfo) {
            m_req = req;
            string reqName = req.Name;
            try 
            {
                m_mainDataRequest = Swaf.Application.globalApp.factories["DataRequestTypes"].createFromNickName(reqName, new object[] {req, nameInfo}) as IDataRequest;
            } 
            catch(Exception) 
            {
                m_mainDataRequest = Swaf.Application.globalApp.factories["DataRequestTypes"].createFromNickName(reqName, new object[] {req, nameInfo.CatalogLocationName + nameInfo.CatalogEntryName}) as IDataRequest;
            }
            initialize();
        }
	    public DecoratedDataRequest(XmlElement req, string catalogName) {
            m_req = req;
            string reqName = req.Name;
            m_mainDataRequest = Swaf.Application.globalApp.factories["DataRequestTypes"].createFromNickName(reqName, new object[] {req, catalogName}) as IDataRequest;
            initialize();
        }

        private void initialize() {
            IClassFactory dec = Swaf.Application.globalApp.factories["DarDecorators"];
            // Decorators are created, and later run, in the attribute order of the request
            // element; when no attribute matches, m_decorators stays null and both execution paths
            // skip decoration.
            foreach(XmlAttribute attrib in m_req.Attributes) {
                if (dec.entries[attrib.Name] != null) {
                    if (m_decorators == null) {
                         m_decorators = new ArrayList(); 
                    }
                    try
                    {
                        // Each decorator receives the attribute name, its value and the whole
                        // request element.
                        m_decorators.Add(dec.createFromNickName(attrib.Name, new object[] { attrib.Name, attrib.Value, m_req }));
                    } 
                    catch(DataAccessException) 
                    {
                        // A DataAccessException passes through unchanged; any other creation
                        // failure is wrapped in a DataAccessException naming the attribute.
                        throw;
                    }
                    catch(Exception ex) 
                    {
                        throw new DataAccessException(String.Format("Error creating DAR decorator instance: '{0}'", attrib.Name), ex);
                    }
                }
            }

        }
        #region IDataRequest implementation
		public IDataResponse execute(INameAddressSupport info) 
        {
			if (m_decorators != null) 
            {
				foreach(IDecorator decorator in m_decorators) 
                {
                    // Only decorators whose IsStandin is true and that implement IDarDecorator
                    // take part; preExecute may replace info through ref, so the main request sees
                    // whatever the last decorator left.
                    if (decorator.IsStandin && decorator is IDarDecorator) {
                        ((IDarDecorator)decorator).preExecute(ref info);
                    }
				}
			}
			try {
				IDataResponse results = m_mainDataRequest.execute(info);
				if (m_decorators != null) {
					// postExecute runs in the same order as preExecute, not reversed, and may swap
					// both the info and the response before the response is returned.
					foreach(IDecorator decorator in m_decorators) {
                        if (decorator.IsStandin && decorator is IDarDecorator) {
						    ((IDarDecorator)decorator).postExecute(ref info, ref results);																	
                        }
					}
				}
				return results;
			} catch(Exception) {
				throw;
			}
		}
        public IDataResponse execute(IDictionary info) 
        {
            // The dictionary is wrapped in a FlexiMap and goes through the same decorated path.
            INameAddressSupport map = new FlexiMap(info, true);
            return execute(map);
        }
        #endregion IDataRequest implementation

        #region INameAddressSupport implementation

        public XmlSerializationSupport SerializationSupport {
            get {
                return XmlSerializationSupport.SerializeAsElement;
            }
        }

        public string Xml { 
            get { return m_req.OuterXml; }
        }

        public bool containsField(string nameAddress) {
            return false;
        }

        public object get(string nameAddress, object oneArg)
        {
            return get(nameAddress, new object[] { oneArg });
        }

        /// <summary>If no args are passed, the DAR is returned.  If one arg is passed, it must be either an
        /// INameAddressSupport or an IDictionary.</summary>
		public object get(string nameAddress)
		{
            return get(nameAddress, new object[] {});
		}

        /// <summary>Takes a single element that is either an <see cref="INameAddressSupport"/> or a <see cref="IDictionary"/>
        /// and uses that to pass along as input params to call the DAR.</summary>
        /// <param name="nameAddress">Not used</param>
        /// <param name="infoArgs">The DAR call's incoming params</param>
        /// <returns>The results from <see cref="IDataResponse.formatResults"/> on the calling the DAR</returns>
        public object get(string nameAddress, params object[] infoArgs)
        {
            // With no arguments the call returns this request object instead of executing it.
            if (infoArgs == null || infoArgs.Length == 0)
                return this;

            INameAddressSupport map = infoArgs[0] as INameAddressSupport;
            // An IDictionary first argument is wrapped in a FlexiMap; a first argument of any
            // other type ends in a DataAccessException naming that type.
            if (map == null && infoArgs[0] is IDictionary)
                map = new FlexiMap(infoArgs[0] as IDictionary, true);

            if (map != null)
            {
                IDataResponse results;
                try 
                {
                    results = execute(map);
                }
                catch(Exception) {
                    throw;
                }
                object thisResult = null;
                if (results != null)
                {
                    // A null response leaves the result null, and the postFormat decorators still
                    // run and may supply a value.
                    thisResult = results.formatResults();
                }
				if (m_decorators != null) {
					foreach(IDecorator decorator in m_decorators) {
                        if (decorator.IsStandin && decorator is IDarDecorator)
						    ((IDarDecorator)decorator).postFormat(ref thisResult);
					}
				}
                return thisResult;
            }
            else
                throw new DataAccessException(String.Format("Invalid type, '{0}', passed for DAR call.  Needs to be IDictionary or INameAddressSupport",
                    infoArgs[0].GetType().Name));
        }
        #endregion

        #region IDataRequest Members


        public string getXml(string options)
        {
            return m_req.OuterXml;
        }

        #endregion

        #region IDataRequest Members

        public bool isGetOnly
        {
            get
            {
                // The main request must also implement INameAddressSupport, or this cast throws.
                return ((INameAddressSupport)m_mainDataRequest).isGetOnly;
            }
        }

        #endregion

        #region IDataRequest Members

        /// <summary>
        /// Each put overload executes the request through get(string, object) with val as its one
        /// argument and discards the formatted result; extraInfo plays no part.
        /// </summary>
        public void put(string nameAddress, object val, object extraInfo)
        {
            get(nameAddress, val);
        }

        public void put(string nameAddress, object val)
        {
            get(nameAddress, val);
        }

        #endregion

        #region IEnumerable Members

        public System.Collections.IEnumerator GetEnumerator()
        {
            return null;
        }

        #endregion
    }
}
