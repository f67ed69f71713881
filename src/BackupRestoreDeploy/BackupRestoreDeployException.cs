using System;
using System.Runtime.Serialization;
using Swaf;

namespace BackupRestoreDeploy
{
	/// <summary>
	/// Base exception used by the backup/restore/deploy code.
	/// </summary>
	[Serializable]
	public class BackupRestoreDeployException : BaseException
	{
		/// <summary>
		/// See the base class <see cref="BaseException.BaseException(SerializationInfo,StreamingContext)" />
		/// </summary>
		public BackupRestoreDeployException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{}
		/// <summary>
		/// See the base class <see cref="BaseException.BaseException()" />
		/// </summary>
		public BackupRestoreDeployException()
			: base()
		{}
		/// <summary>
		/// See the base class <see cref="BaseException.BaseException(string)" />
		/// </summary>
		public BackupRestoreDeployException(string msg)
			: base(msg)
		{}
		/// <summary>
		/// See the base class <see cref="BaseException.BaseException(string,Exception)" />
		/// </summary>
		public BackupRestoreDeployException(string msg, Exception innerException)
			: base(msg, innerException)
		{}
	}
}
