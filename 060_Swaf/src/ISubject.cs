using Swaf.Call;
namespace                                                                                      Swaf{
	/// <summary>
	/// Summary description for ISubject.
	/// </summary>
	public interface ISubject
	{
		/// <summary>
		/// Registers a call object that is invoked as an observer of this subject.
		/// </summary>
		void addObserver(ICall call);
	}
}
