using System.Collections;

namespace Swaf
{
    /// <summary>
    /// Defines the factory class.  The factory class is a simple wrapper around reflection to instantiate
    /// concrete classes namned in a configuration file.
    /// 
    /// Two method calling conventions: (1) by nickname, (2) by pattern.
    /// </summary>
    public interface IClassFactory
    {
        /// <summary>
        /// The name under which the factory is registered.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Creates an instance of the class configured under the given nickname, passing
        /// createParams to it.
        /// </summary>
        object createFromNickName(string nickName, params object[] createParams);
        /// <summary>
        /// Creates an instance by pattern instead of by a fixed nickname.
        /// </summary>
        object createFromPattern(string pattern, params object[] createParams);

        /// <summary>
        /// The configured entries that this factory can create.
        /// </summary>
        IDictionary entries { get; }
    }
}
