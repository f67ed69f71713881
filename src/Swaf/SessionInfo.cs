/*
 * Serializable holder for one session: validity, session id, principal user name and instance id,
 * extra name-address data and whether the principal was reset. All but the reset flag can be
 * changed through properties; the flag is fixed at construction.
 */
using System;
using Swaf.Container;

namespace Swaf
{
	/// <summary>
	/// Summary description for SessionInfo.
	/// </summary>
	[Serializable]
	public class SessionInfo : ISessionInfo
	{
		bool					m_principalWasReset;
		string					m_principalUserName;
		string					m_principalInstanceId;
		string					m_sessionId;
		bool					m_isValidSession;
		/// <summary>
		/// Held by reference; serializing the session serializes this object too, so it must be
		/// serializable for that to succeed.
		/// </summary>
		INameAddressSupport		m_additionalInfo;
		
		/// <summary>
		/// Shorter form that sets principalWasReset to false.
		/// </summary>
		public SessionInfo(bool	isValid, string id, string username, string instId, INameAddressSupport addInfo)
			:this(isValid, id, username, instId, addInfo, false)
		{
		}
		
		public SessionInfo(bool	isValid, string id, string username, string instId, INameAddressSupport addInfo, bool principalWasReset)
		{
			m_isValidSession		= isValid;
			m_sessionId				= id;
			m_principalUserName		= username;
			m_principalInstanceId	= instId;
			m_additionalInfo		= addInfo;
			m_principalWasReset		= principalWasReset;
		}
		
		public string principalUserName
		{
			get
			{
				return m_principalUserName; 
			}
			set
			{
				m_principalUserName = value; 
			}
		}

		public string principalInstanceId
		{
			get
			{
				return m_principalInstanceId; 
			}
			set
			{
				m_principalInstanceId = value; 
			}
		}
		
		public string sessionId
		{
			get
			{
				return m_sessionId; 
			}
			set
			{
				m_sessionId = value; 
			}
		}
		
		public bool isValidSession
		{
			get
			{
				return m_isValidSession; 
			}
			set
			{
				m_isValidSession = value; 
			}
		}
		
		public INameAddressSupport additionalInfo
		{
			get
			{
				return m_additionalInfo; 
			}
			set
			{
				m_additionalInfo = value; 
			}
		}

		public bool principalWasReset
		{
			get
			{
				return m_principalWasReset;
			}
		}
	}
}
