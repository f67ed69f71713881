using System;
using Swaf;
using Swaf.Config;

namespace Swaf.Versioning
{
	/// <summary>
	/// Defines a search pattern used to select a version of a file to load from a VersionedCatalog.
	/// </summary>
	public class VersionedCatalogSearchEntry
	{
		/// <summary>
		/// Version info for the file
		/// </summary>
		protected string m_versionString;
		/// <summary>
		/// The name of the file that may match this entry
		/// </summary>
		protected string m_searchFileName;
		/// <summary>
		/// The path that contains the versioned file
		/// </summary>
		protected string m_versionPath;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="key"></param>
		/// <param name="fileName"></param>
		/// <param name="path"></param>
		public VersionedCatalogSearchEntry(string key, string fileName, string path)
		{
			// All three values are stored as given; the constructor checks none of them, so any
			// may be null.
			m_versionString = key;
			m_searchFileName = fileName;
			m_versionPath = path;
		}

		/// <summary>
		/// Leaves every field null until the properties are set, which lets the entry be filled in
		/// after construction.
		/// </summary>
		public VersionedCatalogSearchEntry()
		{
		}

		public string versionString
		{
			get {return m_versionString;}
			set {m_versionString = value;}
		}
		
		public string searchFileName
		{
			get {return m_searchFileName;}
			set {m_searchFileName = value;}
		}

		public string versionPath
		{
			get {return m_versionPath;}
			set {m_versionPath = value;}
		}
	}
}
