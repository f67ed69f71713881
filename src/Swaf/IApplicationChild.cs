using System;
using Swaf.Config;

namespace Swaf
{
    /// <summary>
    /// Interface that defines application child object methods and features. Inheritance of IApplication used since
    /// every object needs access to some application features.  IApplicationChild's can easily be created using SessionBase.
    /// They give a container back to the application that they are created in. Facilities/objects that require a portion of the application
    /// in order to manipulate its own contents should implement this interface.  At a bare minimum the setupForConfig should be 
    /// implemented (can be blank) so that in the future at runtime the object and its Parent (IApplication instance) can
    /// be resetup for the current/new configuration.
    /// </summary>
    public interface IApplicationChild : IApplication
    {

        /// <summary>
        /// Used to give the child object a pointer to its parent and some configuration to work with.
        /// Should be called at construction time.  Object implementing IApplicationChild can verify that its Parent points to the correct
        /// object.
        /// </summary>
        /// <param name="app">The parent application object</param>
        /// <param name="config">The current configuration of the parent</param>
        void setupForConfig(IApplication app, IConfigManager config);
    }
}
