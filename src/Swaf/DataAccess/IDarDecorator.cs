using Swaf.Container;
using Swaf.DataAccess;

namespace Swaf.DataAccess
{
    /// <summary>
    /// Dar(formerly DataAccessRoute) Decorator is a specialized decorator 
    /// that is invoked pre dar execution.
    /// </summary>
    public interface IDarDecorator : IDecorator
    {
        /// <summary>
        /// Runs before the data access; info is passed by ref so it can be replaced.
        /// </summary>
        void preExecute( ref INameAddressSupport info );
        /// <summary>
        /// Runs after the data access; both info and the response can be replaced.
        /// </summary>
        void postExecute( ref INameAddressSupport info, ref IDataResponse resp);
        ///<summary>Gives the decorator a chance to change the format value after it has been generated.</summary>
        void postFormat( ref object formatedValue);
    }
}
