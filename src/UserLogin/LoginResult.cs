using System;

namespace UserLogin
{
	/// <summary>
	/// What a login rule answers: the outcome, and the remember-me id with its expiry when one was
	/// made. The outcome stays InvalidUserPassword until a login succeeds.
	/// </summary>
	public class LoginResult
	{
		public UserLoginResult UserLoginResultInfo = UserLoginResult.InvalidUserPassword;
		public string RememberMeId;
		public DateTime RememberMeExpiresOn;
	}
}
