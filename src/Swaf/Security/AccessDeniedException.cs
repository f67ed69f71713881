/*
 * Access denial exception that audits each denial and counts it, in addition to BaseException's
 * trace and log.
 */
using System;
using System.Runtime;
using Swaf;
using Swaf.Container;
using Swaf.Instrumentation;

namespace Swaf.Security
{
	[Serializable]
	public class AccessDeniedException : BaseException
	{
		#region Data Members
		/// <summary>
		/// Static and shared by all instances; while it is null, denials are audited but not
		/// counted.
		/// </summary>
		public static IPerformanceCounter s_securityCounter = null;
		#endregion

		#region Constructors

		public AccessDeniedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {}

		public AccessDeniedException(ISecurityPrincipal principal, string resourceName) : 
			base(String.Format("Access Denied to resource {0} for user {1}", resourceName, principal.userName))
		{ 
			// Audit details stay empty when the principal has no additional info. principal must
			// not be null, since its user name is read for the message.
			string details = "";
			if (principal.additionalInfo != null)
				details = principal.additionalInfo.Xml;
			writeAudit("Security.AccessDenied", details);

			if (s_securityCounter != null)
			{
				s_securityCounter.increment();
			}
		}

		#endregion
	}
}
