/*
 * Exception for a failed site sync setup that carries a FailureType reason; the message is built
 * from the reason's name, e.g. "Cannot setup site sync: SiteUserIdPasswordFailure".
 */
using System;
using System.Runtime.Serialization;
using Swaf;

namespace BackupRestoreDeploy
{
	/// <summary>
	/// Exception class used by the backup/restore/deploy code.
	/// </summary>
	[Serializable]
    public class SiteSyncSetupFailure : BackupRestoreDeployException
	{
		/// <summary>
		/// Stays Unknown unless the reason constructor sets it.
		/// </summary>
		protected FailureType m_reason = FailureType.Unknown;

		public SiteSyncSetupFailure(SerializationInfo info, StreamingContext context) : base(info, context)
		{ }

		public SiteSyncSetupFailure(FailureType reason, Exception innerException) : base(String.Format("Cannot setup site sync: {0}", reason), innerException)
		{
			m_reason = reason;
		}
		
        public FailureType FailureReason
        {
          get { return m_reason; }
        }

		/// <summary>
		/// Each member has an explicit number, so the values stay the same if members are
		/// reordered.
		/// </summary>
		public enum FailureType
		{
			Unknown = 0,
			CannotAccessSiteUsingSoap = 1,
			SiteUserIdPasswordFailure = 2,
			SiteShortNameExistsAlready = 3,
			CannotFindStarterSiteDbBackupFile = 4,
			SqlServerCannotAccessDbBackupLocation = 5,
			GeneralSqlServerRestoreFailure = 6,
			CannotCreateNewSiteSyncSettingsInDb = 7,
			CannotLoginToNewlyCreatedLocalDb = 8,
			InitialFullSiteSyncDownloadFailed = 9,
			CannotUpdateSiteSyncSettingsInDb = 10,
			CannotGetRootCompanyFromNewlyCreatedLocalDb = 11,
		}
	}
}
