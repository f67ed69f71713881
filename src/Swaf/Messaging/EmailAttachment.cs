/*
 * Holds one email attachment as a name, a path and a byte array, all set by the constructor and
 * replaceable through properties with no checks.
 */
using System.IO;

namespace Swaf.Messaging
  {
  /// <summary>
	/// Summary description for EmailAttachment.
	/// 
	/// 
	/// Background reading:
	/// 
	/// http://msdn2.microsoft.com/en-us/library/ms164237.aspx
	/// http://msdn2.microsoft.com/en-us/library/6w701s24.aspx - System.Net.Mail.Attachment 
	/// 
	/// </summary>
	public class EmailAttachment : IMessageAttachment
		{
		#region  Member Variables
		/// <summary>
		/// These defaults are always overwritten by the only constructor, so a null argument leaves
		/// the field null.
		/// </summary>
		private string m_name = string.Empty;
    private string m_path = string.Empty;
    /// <summary>
    /// The array passed in is stored as it is and handed back by Data, so changes made through
    /// either reference show in the other.
    /// </summary>
    private byte[] m_data = null;
    #endregion Member Variables
    #region Construction
    
    public EmailAttachment(string name, string path, byte[] data)
			{
			m_name = name;
      m_path = path;
      m_data = data;
      }

    #endregion Construction

    #region Properties
    
    public string Name
      { 
      get{ return m_name;}
      set{ m_name = value;}
      }

    public string Path
      {
      get{ return m_path;}
      set{ m_path = value;}
      }
    public byte[] Data
      {
      get{ return m_data;}
      set{ m_data = value;}
      }
    #endregion Properties
    }
  }
