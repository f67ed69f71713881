/*
 * Wraps a data request built from an XML element and runs decorator hooks around it. The element
 * name selects the request type from the DataRequestTypes factory. Each attribute whose name is a
 * DarDecorators factory entry adds a decorator built from that attribute. Executing runs
 * pre-execute hooks, then the wrapped request, then post-execute hooks. Name-address access
 * executes with its argument as parameters and formats the response.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;

using Swaf.Config;
using Swaf.Call;
using Swaf.Container;

namespace Swaf.DataAccess {
    public class DecoratedDataRequest : IDataRequest, INameAddressSupport, IEnumerable {
        /// <summary>
        /// The factory is first called with the name info. If that throws for any reason, it is
        /// called again with the catalog location and entry names joined into one string.
        /// </summary>
        public DecoratedDataRequest(XmlElement req, XmlCatalogContainerNode.NameInfo nameInfo) {
            m_req = req;
            string nick = req.Name;
            try {
                m_mainDataRequest = Application.globalApp.factories["DataRequestTypes"].createFromNickName(nick, new object[] {req, nameInfo}) as IDataRequest;
            } catch (Exception) {
                m_mainDataRequest = Application.globalApp.factories["DataRequestTypes"].createFromNickName(nick, new object[] {req, nameInfo.CatalogLocationName + nameInfo.CatalogEntryName}) as IDataRequest;
            }
            initialize();
        }
        public DecoratedDataRequest(XmlElement req, string catalogName) {
            m_req = req;
            string nick = req.Name;
            m_mainDataRequest = Application.globalApp.factories["DataRequestTypes"].createFromNickName(nick, new object[] {req, catalogName}) as IDataRequest;
            initialize();
        }
        /// <summary>
        /// Decorators are created in attribute order, which fixes the order of every hook.
        /// m_decorators stays null when no attribute matches, and execute then skips the hook
        /// loops. A DataAccessException passes through unchanged; other creation failures are
        /// wrapped in one that names the attribute.
        /// </summary>
        private void initialize() {
            IClassFactory factory = Application.globalApp.factories["DarDecorators"];
            Debug.Assert(factory != null);
            foreach (XmlAttribute att in m_req.Attributes) {
                if (factory.entries[att.Name] != null) {
                    if (m_decorators == null)
                        m_decorators = new ArrayList();
                    try {
                        m_decorators.Add(factory.createFromNickName(att.Name, new object[] {att.Name, att.Value, m_req}));
                    } catch (DataAccessException) {
                        throw;
                    } catch (Exception ex) {
                        throw new DataAccessException(String.Format("Error creating DAR decorator instance: '{0}'", att.Name), ex);
                    }
                }
            }
        }
        /// <summary>
        /// Only decorators flagged IsStandin that also implement IDarDecorator take part.
        /// Pre-execute hooks may replace info and post-execute hooks may replace the response
        /// through ref. Both sets of hooks run in the same list order.
        /// </summary>
        public IDataResponse execute(INameAddressSupport info) {
            IDecorator dec;
            IDataResponse retResp;
            if (m_decorators != null) {
                foreach (object decO in m_decorators) {
                    dec = (IDecorator)decO;
                    if (dec.IsStandin && dec is IDarDecorator)
                        ((IDarDecorator)dec).preExecute(ref info);
                }
            }
            retResp = m_mainDataRequest.execute(info);
            if (m_decorators != null) {
                foreach (object decO in m_decorators) {
                    dec = (IDecorator)decO;
                    if (dec.IsStandin && dec is IDarDecorator)
                        ((IDarDecorator)dec).postExecute(ref info, ref retResp);
                }
            }
            return retResp;
        }
        /// <summary>
        /// A plain dictionary is wrapped in a FlexiMap before executing.
        /// </summary>
        public IDataResponse execute(IDictionary info) {
            INameAddressSupport nsInfo = new FlexiMap(info, true);
            return execute(nsInfo);
        }
        public XmlSerializationSupport SerializationSupport {
            get {
                return XmlSerializationSupport.AsElement;
            }
        }
        public string Xml {
            get {
                return m_req.OuterXml;
            }
        }

        public bool containsField(string nameAddress) {
            return false;
        }

        public object get(string nameAddress, object oneArg) {
            return get(nameAddress, new object[] {oneArg});
        }
        public object get(string nameAddress) {
            return get(nameAddress, new object[0]);
        }
        /// <summary>
        /// With no arguments the request returns itself. Otherwise the first argument supplies the
        /// parameters and the name address is ignored. postFormat hooks may then replace the
        /// formatted result.
        /// </summary>
        public object get(string nameAddress, params object[] infoArgs) {
            if (infoArgs == null || infoArgs.Length == 0)
                return this;
            else {
                INameAddressSupport inf = infoArgs[0] as INameAddressSupport;
                if (inf == null && infoArgs[0] is IDictionary)
                    inf = new FlexiMap(infoArgs[0] as IDictionary, true);
                if (inf != null) {
                    IDataResponse resp;
                    try {
                        resp = execute(inf);
                    } catch (Exception) {
                        throw;
                    }
                    object retVal = null;
                    if (resp != null)
                        retVal = resp.formatResults();
                    if (m_decorators != null) {
                        foreach (IDecorator dec in m_decorators)
                            if (dec.IsStandin && dec is IDarDecorator)
                                ((IDarDecorator)dec).postFormat(ref retVal);
                    }
                    return retVal;
                } else
                    throw new DataAccessException(String.Format("Invalid type, '{0}', passed for DAR call.  Needs to be IDictionary or INameAddressSupport", infoArgs[0].GetType().Name));
            }
        }
        public string getXml(string options) {
            return m_req.OuterXml;
        }
        public bool isGetOnly {
            get {
                return ((INameAddressSupport)m_mainDataRequest).isGetOnly;
            }
        }
        /// <summary>
        /// Putting executes the request with val as its parameters and discards the result.
        /// </summary>
        public void put(string nameAddress, object val, object extraInfo) {
            get(nameAddress, val);
        }
        public void put(string nameAddress, object val) {
            get(nameAddress, val);
        }
        public IEnumerator GetEnumerator() {
            return null;
        }

        protected XmlElement m_req;
        protected IDataRequest m_mainDataRequest;
        protected IList m_decorators;
    }


}
