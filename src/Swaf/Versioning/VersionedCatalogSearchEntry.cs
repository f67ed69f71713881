/*
 * Holds a version string, a search file name and a version path as one mutable entry. The
 * three-argument constructor fills all three at once. The empty constructor leaves each field null
 * until its property setter is called.
 */
using System;

namespace Swaf.Versioning {
public class VersionedCatalogSearchEntry {
	protected String m_versionString = null;
	protected String m_searchFileName = null;
	protected String m_versionPath = null;

	public VersionedCatalogSearchEntry(String key, String fileName, String path) {
		m_versionString = key;
		m_searchFileName = fileName;
		m_versionPath = path;
	}

	public VersionedCatalogSearchEntry() { }

	public String versionString {
		get { return m_versionString; }
		set { m_versionString = value; }
	}

	public String searchFileName {
		get { return m_searchFileName; }
		set { m_searchFileName = value; }
	}

	public String versionPath {
		get { return m_versionPath; }
		set { m_versionPath = value; }
	}

}
}
