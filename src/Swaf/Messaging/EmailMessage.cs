/*
 * Carries the settings for one email: the addresses, subject, body, format, priority, host name
 * and attachment list. Each value is a plain field behind a get/set property, with no validation,
 * so any string or list may be stored.
 */
using System;
using System.Collections;

namespace Swaf.Messaging
	{
	/// <summary>
	/// Summary description for EmailMessage.
	/// </summary>
	[Serializable]
	public class EmailMessage 
		{
		/// <summary>
		/// String fields start empty rather than null, so any value never set reads back as "".
		/// </summary>
		private string m_body = string.Empty;
	  private string m_replyTo = string.Empty;
	  private string m_to = string.Empty;
	  private string m_from = string.Empty;
	  private string m_cc = string.Empty;
	  private string m_bcc = string.Empty;
	  private string m_subject = string.Empty;
	  /// <summary>
	  /// Unless changed, a message has format "TEXT" and priority "LOW".
	  /// </summary>
	  private string m_format = "TEXT";
	  private string m_priority = "LOW";
	  private string m_hostName = string.Empty;
	  /// <summary>
	  /// Each instance gets its own list; the Attachments setter can replace it, even with null.
	  /// </summary>
	  private IList m_attachments = new ArrayList();


	  public EmailMessage()
			{}  
	  #region Properties
    
	  public string Body
			{
			get	{ return m_body;}
			set {m_body = value;}
      }
    public string To
			{
			get	{ return m_to;}
			set {m_to = value;}
			}
    public string From
			{
			get	{ return m_from;}
			set {m_from = value;}
			}
    public string Cc
			{
			get	{ return m_cc;}
			set {m_cc = value;}
			}

    public string Bcc
			{
			get	{ return m_bcc;}
			set {m_bcc = value;}
			}
    public string ReplyTo
			{
			get	{ return m_replyTo;}
			set {m_replyTo = value;}
			}
    
    public string Subject
			{
			get	{ return m_subject;}
			set {m_subject = value;}
			}
    public string Format
			{
			get	{ return m_format;}
			set {m_format = value;}
			}
    public string Priority
			{
			get	{ return m_priority;}
			set {m_priority = value;}
			}
    
    public string HostName
			{
			get	{ return m_hostName;}
			set {m_hostName = value;}
			}
    
    /// <summary>
    /// The getter returns the live list, so attachments are added by calling Add on it.
    /// </summary>
    public IList Attachments
			{
			get	{ return m_attachments;}
			set {m_attachments = value;}
			}
	  #endregion Properties
		}
	}
