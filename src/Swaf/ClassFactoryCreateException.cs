using System;

namespace Swaf
{
    /// <summary>
    /// A class factory occurred while trying to create an object from a bizobject class factory.
    /// </summary>
    /// <remarks>Note how it adds the aggregate exception support, i.e. delegating calls to the
    /// inner exception (which might be null)- and then adding in the text on the class factory.
    /// 
    /// It has two additional helper constructors that provide info about the class factory and entry
    /// it failed to create.
    /// </remarks>
    [Serializable]
    public class ClassFactoryCreateException : BaseException
    {
        /// <summary>Constructor</summary>
        /// <param name="factoryName">The name of the factory that we couldn't find an entry in</param>
        /// <param name="entryName">The name of the entry that we couldn't find</param>
        /// <remarks>Is there any reason to use an entry number too?</remarks>
        public ClassFactoryCreateException(string factoryName, string entryName) :
            base( string.Format("ClassFactory '{0}' is unable to find an entry named '{1}'", factoryName, entryName) ) { }

        /// <summary>Constructor</summary>
        /// <param name="factoryName">The name of the factory that we couldn't find an entry in</param>
        /// <param name="entryName">The name of the entry that we couldn't find</param>
        /// <param name="e">The entry that caused us to fail to create an entry in the factory</param>
        /// <remarks>Is there any reason to use an entry number too?</remarks>
        public ClassFactoryCreateException(string factoryName, string entryName, Exception e) :
            base( string.Format("ClassFactory '{0}' is unable to create object for entry named '{1}'", factoryName, entryName), e ) { }

        /// <summary>Constructor</summary>
        /// <param name="factoryName">The name of the factory that we couldn't find an entry in</param>
        /// <param name="entryName">The name of the entry that we couldn't find</param>
        /// <param name="e">The entry that caused us to fail to create an entry in the factory</param>
        /// <param name="numEntriesInFactory">The number of entries that the factory has.</param>
        /// <remarks>Is there any reason to use an entry number too?</remarks>
        public ClassFactoryCreateException(string factoryName, string entryName, Exception e, int numEntriesInFactory) :
            base( string.Format("ClassFactory '{0}' is unable to create object for entry named '{1}'. Factory has {2} entries in it", factoryName, entryName,numEntriesInFactory), e ) { }

        /// <summary>For standard exception constructor</summary>
        public ClassFactoryCreateException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
