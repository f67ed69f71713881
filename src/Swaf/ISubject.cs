using Swaf.Call;


namespace Swaf
{
    /// <summary>
    /// Represents a subject that is being executed from an MVC perspective.   Allows
    /// for observation of the Subject/Handler after a post event method call.
    /// </summary>
    public interface ISubject
    {
        /// <summary>
        /// Registers a call to run when this subject notifies its observers.
        /// </summary>
        void addObserver(ICall call);
    }
}
