using System.Collections.Generic;

using Swaf.DataAccess;
using Swaf.Container;

namespace Swaf.BizRule
{
    /// <summary>Basically a container and a hook for other types of contexts.</summary>
    public interface IRuleContext : INameAddressSupport, System.Collections.IEnumerable
    {
        /// <summary>
        /// The rule group this context runs under.
        /// </summary>
        IRuleGroup RuleGroup { get; }
        IApplication App { get; }
        /// <summary>
        /// The context this one was created from, if any.
        /// </summary>
        IRuleContext ParentContext { get; }

        /// <summary>get(nameAddress); setting it is put(nameAddress, value).</summary>
        object this[string nameAddress] { get; set; }

        /// <summary>Creates a subcontext sharing all non-public variables with 'this'.</summary>
        IRuleContext createSubContext();

        #region transaction methods

        ///<summary>Gets the transaction in use by this context.</summary>
        ITransaction  CurrentTransaction { get; }

        ///<summary>Votes to try to be commited at transaction end.</summary>
        void voteCommit();

        ///<summary>Will rollback the entire transaction regardless of what other participants vote.</summary>
        void voteRollback();

        #endregion
    }
}
