using System;
using System.Xml;
using System.Collections;
using System.Runtime.Serialization;

using Swaf.Call;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizObj.basic;

namespace Swaf.Security
{
	[Serializable]
	public class SecurityPrincipal : SecurityPrincipalBase
	{
		public SecurityPrincipal(string UserName, INameAddressSupport additionalInfo, ICall rolesCall) : base(UserName, additionalInfo, rolesCall)
		{
			m_cache = new ThreadSafeHashtable();
		}

		public SecurityPrincipal(XmlElement ele) : base(ele)
		{
			m_cache = new ThreadSafeHashtable();
		}

		public SecurityPrincipal(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			m_cache = new ThreadSafeHashtable();
		}

		public override Privileges getPrivilege(string resourceName)
		{
			return this.getPrivilege(resourceName, true);
		}

		/// <summary>
		/// Results are cached per resource name and fallback flag for the principal's lifetime, so later changes to
		/// its resource sets are not seen.
		/// </summary>
		public override Privileges getPrivilege(string resourceName, bool useDefaultIfNeeded)
		{
			Privileges p = Privileges.None;

			// Contains followed by Add is not atomic; two threads can miss at once and the second
			// Add may throw on the duplicate key.
			string cacheKey = (useDefaultIfNeeded ? "1:" : "0:") + resourceName;
			if (m_cache.Contains(cacheKey))
			{
				p = (Privileges)m_cache[cacheKey];
			}
			else
			{
				// The cache key includes useDefaultIfNeeded, so each flag keeps its own result.
				p = (Privileges)m_resourceSets.get(resourceName, useDefaultIfNeeded);
				m_cache.Add(cacheKey, p);
			}
			return p;
		}

		protected IDictionary m_cache;
	}
}
