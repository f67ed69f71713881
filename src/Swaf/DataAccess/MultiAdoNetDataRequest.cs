using System;
using System.Xml;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Runtime.Remoting.Metadata.W3cXsd2001;	// SoapTime

using Swaf.Container;
using Swaf.Call;

namespace Swaf.DataAccess
{
	/// <summary>
	/// A data request that executes a base DAR along with any configured extension DARs
	/// </summary>
	public class MultiAdoNetDataRequest : IDataRequest, INameAddressSupport, IEnumerable
	{
		/// <summary>Common class-level accessor to the memory-cached definitions of DAR Extensions</summary>
		protected static DarExtensionsConfigPartner s_extensionsMgr = null;
		/// <summary>The configured name of the Feature within Swaf that is associated with the DAR</summary>
		protected string m_myFeature;
		/// <summary>The configured name of the DAR instance</summary>
		protected string m_myDarName;
		/// <summary>The XML configuration information for this DAR</summary>
		protected XmlElement m_requestConfig = null;
		/// <summary>List of DARs that extend the one and only member DAR</summary>
		private IList m_extendedDars = null;
		/// <summary>The member DAR that has been augmented by zero or more extended DARs</summary>
		private AdoNetDataRequest m_baseDar = null;

		/// <summary>Initializes a new instance of the <see cref="MultiAdoNetDataRequest"/> class</summary>
		/// <param name="req">Element node of the configured DAR</param>
		/// <param name="catalogNameInfo">The parsed name of the current catalog entry</param>
		public MultiAdoNetDataRequest(XmlElement req, XmlCatalogContainerNode.NameInfo catalogNameInfo)
		{
			m_requestConfig = req;
			m_myDarName = catalogNameInfo.CatalogEntryName;
            m_myFeature = catalogNameInfo.EntryFeatureName;
			// Lists the features that declare extensions for this DAR's own feature.
			IList features = ExtensionsMgr.getExtensionFeatures(m_myFeature);
			XmlCatalogContainerNode dataFeature = Application.globalApp.appData.get("Data") as XmlCatalogContainerNode;
			Debug.Assert(dataFeature != null);
			IClassFactory factory = Application.globalApp.factories["DataRequestTypes"];
			Debug.Assert(factory != null);
            // Create the base DAR
			m_baseDar = new AdoNetDataRequest(req, catalogNameInfo.CatalogEntryName);
            // The base DAR must produce a MultiAdoNetDataResponse so execute can hand it the
            // extension DARs.
            m_baseDar.setDataResponseType(typeof(MultiAdoNetDataResponse));
			// Create any extension DARs
			foreach (string feature in features)
			{
				StringBuilder fqn = new StringBuilder(255);
				// For example, feature "A", own feature "B" and DAR "C" give "A.Extensions.B.C".
				fqn.Append(feature).Append(".Extensions.").Append(m_myFeature).Append(".").Append(m_myDarName);
				string darFqn = fqn.ToString();
				object[] tmpDars = (object[])dataFeature.find(darFqn, false);
				// A null first element means that feature defines no extension for this DAR; it is
				// skipped.
				if(tmpDars[0] != null)
				{
					IDataRequest ext = tmpDars[0] as IDataRequest;
					if(ext != null)
					{
						// The list stays null when no extension exists, and execute checks for
						// that.
						if(m_extendedDars == null) m_extendedDars = new ArrayList();
						m_extendedDars.Add(ext);
					}
					else throw new DataAccessException(string.Format("Any Extension DAR used by the MultiAdoNetDataRequest most be a member of the AdoNetDataRequest family. Type {0} is not supported",
						tmpDars[0].GetType().Name));
				}
			}
		}
		/// <summary>
		/// Invoke this data request as a function call
		/// </summary>
		/// <param name="info"><see cref="IDataRequest.execute(IDictionary)"/></param>
		/// <returns><see cref="IDataRequest.execute(IDictionary)"/></returns>
		public IDataResponse execute(IDictionary info)
		{
			// The dictionary is wrapped so both overloads share one execution path.
			return execute((INameAddressSupport)new FlexiMap(info, true));
		}
		/// <summary>
		/// Invoke this data request as a function call
		/// </summary>
		/// <param name="info"><see cref="IDataRequest.execute(INameAddressSupport)"/></param>
		/// <returns><see cref="IDataRequest.execute(INameAddressSupport)"/></returns>
		public IDataResponse execute(INameAddressSupport info)
		{
			IDataResponse fr = m_baseDar.execute(info);
            MultiAdoNetDataResponse mr = fr as MultiAdoNetDataResponse;
            // When the base returns a MultiAdoNetDataResponse, the extensions are only attached to
            // it and are not run here.
            if(mr != null) mr.ExtendedDars = m_extendedDars;
            // Extensions run here only when the base returned null, and their responses are
            // discarded.
            if(fr == null && m_extendedDars != null)
			{
				foreach(IDataRequest ext in m_extendedDars)
					ext.execute(info);
			}
			return fr;
		}
		/// <summary>
		/// Invoke the DAR and return the formatted results
		/// </summary>
		/// <param name="name"><see cref="INameAddressSupport.get(string)"/></param>
		/// <returns>The value at the named address</returns>
		/// <remarks>
		/// <para>If no value is found at the named address, a <c>null</c> value is returned.</para>
		/// <para>The behavior of a <see cref="MultiAdoNetDataRequest"/> class as an <see cref="INameAddressSupport"/> object is that
		/// the current instance is returned regardless of the input. The exception to this
		/// is if the arguments is also an <see cref="INameAddressSupport"/> object, in which case
		/// <see cref="IDataRequest.execute(Swaf.Container.INameAddressSupport)"/> is called.</para>
		/// <para>Use the <see cref="get(string, object)"/> method to execute a DAR when custom arguments are needed to complete
		/// the request.</para>
		/// </remarks>
		public Object get(String name)
		{
			return get(name, null);
		}
		/// <summary>
		/// Invoke the DAR and return the formatted results
		/// </summary>
		/// <param name="name"><see cref="INameAddressSupport.get(string,object)"/></param>
		/// <param name="oneArg"><see cref="INameAddressSupport.get(string,object)"/></param>
		/// <returns>The value at the named address</returns>
		/// <remarks><para>If no value is found at the named address, a <c>null</c> value is returned.</para>
		/// <para>The behavior of a <see cref="MultiAdoNetDataRequest"/> class as an <see cref="INameAddressSupport"/> object is that
		/// the current instance is returned regardless of the input. The exception to this
		/// is if the arguments is also an <see cref="INameAddressSupport"/> object, in which case
		/// <see cref="IDataRequest.execute(Swaf.Container.INameAddressSupport)"/> is called.</para>
		/// </remarks>
		public Object get(String name, Object oneArg)
		{
			// A null argument returns the DAR itself without executing, so it can be fetched as a
			// container value.
			if(oneArg == null) return this;
			else
			{
				IDataResponse result = null;
				// Arguments that are neither INameAddressSupport nor IDictionary yield null
				// without executing.
				if(oneArg is INameAddressSupport)
					result = execute((INameAddressSupport)oneArg);
				else if(oneArg is IDictionary)
					result = execute((IDictionary)oneArg);
				return (result != null)?result.formatResults():null;
			}
		}
		/// <summary>
		/// Invoke the DAR and return the formatted results
		/// </summary>
		/// <param name="name"><see cref="INameAddressSupport.get(string,object[])"/></param>
		/// <param name="infoArgs"><see cref="INameAddressSupport.get(string,object[])"/></param>
		/// <returns>The value at the named address</returns>
		/// <remarks><para>If no value is found at the named address, a <c>null</c> value is returned.</para>
		/// <para>The behavior of a <see cref="MultiAdoNetDataRequest"/> class as an <see cref="INameAddressSupport"/> object is that
		/// the current instance is returned regardless of the input. The exception to this
		/// is if the arguments is also an <see cref="INameAddressSupport"/> object, in which case
		/// <see cref="IDataRequest.execute(Swaf.Container.INameAddressSupport)"/> is called.</para>
		/// </remarks>
		public Object get(string name, params object[] infoArgs)
		{
			// Only the first argument is used; any others are ignored.
			if(infoArgs != null && infoArgs.Length > 0)
				return get(name, infoArgs[0]);
			else
				return this;
		}
		/// <summary>
		/// Invoke the DAR
		/// </summary>
		/// <param name="name"><see cref="INameAddressSupport.put(string,object)"/></param>
		/// <param name="newValue"><see cref="INameAddressSupport.put(string,object)"/></param>
		public void put(String name, Object newValue)
		{
			get(name, newValue);
		}

		/// <summary>
		/// Invoke the DAR
		/// </summary>
		/// <param name="nameAddress">The address being set</param>
		/// <param name="val">The arguments used to execute the DAR</param>
		/// <param name="extraInfo">Not used</param>
		public void put(string nameAddress, object val, object extraInfo)
		{
			get(nameAddress, val);
		}

		/// <summary>Can values in a DAR be set</summary>
		public bool isGetOnly
		{
			get {return true;}
		}

		/// <summary>How does this object prefer to serialize and set itself from XML</summary>
		public XmlSerializationSupport SerializationSupport
		{
			get
			{
				return XmlSerializationSupport.AsElement;
			}
		}

		/// <summary>Implementation references this property for the XML value</summary>
		public string Xml
		{
			get
			{
				if(m_requestConfig != null)
					return m_requestConfig.OuterXml;
				else
					return "";
			}
		}

		/// <summary>Returns the serialized value of the DAR configuration information</summary>
		/// <param name="options">An optional parameter to control output. A value of <c>shallow</c> will provide a
		/// non-recursive output. A value of <c>deep</c> will recursively output all embedded objects. For the purposes of this class, the values
		/// are not used.</param>
		/// <returns>An Xml represenation of the current node</returns>
		public string getXml(string options)
		{
			return Xml;
		}
		/// <summary>Used by implementation to determine if containing object has access to value @ address</summary>
		/// <param name="nameAddress">An address to test for existence</param>
		/// <returns>Always <c>false</c></returns>
		/// <remarks>For the current implementation, this will always return <c>false</c></remarks>
		public bool containsField(String nameAddress)
		{
			return false;
		}
		/// <summary>Retrieve an enumeration of the members of this object</summary>
		/// <returns>Always <c>null</c>, as items in this node are not enumerable</returns>
		public IEnumerator GetEnumerator()
		{
            return null;
		}

		/// <summary>
		/// Common class that manages the references to configured DAR Extensions
		/// </summary>
		protected DarExtensionsConfigPartner ExtensionsMgr
		{
			get
			{
				// Shared by all instances once loaded. A null lookup result is not cached, so the
				// lookup repeats on each access.
				if(s_extensionsMgr == null)
				{
					lock(this)
					{
						if(s_extensionsMgr == null)
						{
							s_extensionsMgr = Application.globalApp.appData.get("sysObjs-DarExtensions") as DarExtensionsConfigPartner;
						}
					}
				}
				Debug.Assert(s_extensionsMgr != null);
				return s_extensionsMgr;
			}
		}
	}
}
