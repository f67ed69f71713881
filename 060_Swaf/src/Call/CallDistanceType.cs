namespace Swaf.Call
{
	/// <summary>
	/// Summary description for CallDistanceType.
	/// </summary>
	public enum CallDistanceType
	{
		/// <summary>
		/// Values run from nearest to farthest, with unknown as the default.
		/// </summary>
		unknown,
		inDomain,
		inProcess,
		localMachine,
		lan,
		wan
	}
}
