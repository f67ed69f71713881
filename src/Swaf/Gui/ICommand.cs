using System;
using System.Collections.Generic;
using Swaf.Crypto;

namespace Swaf.Gui
{
    /// <summary>
    /// A command shown in a menu or command list.
    /// </summary>
    public interface ICommand
    {
        #region structural members

        /// <summary>Gets a value indicating if this command represents a structural separator.</summary>
        bool IsSeperator { get; }
 
        /// <summary>Determines whether or not the children of this command should be used as 
        /// standins (equal number/ordered in the standin family like other ICommands) if they
        /// are null.</summary>
        bool UseChildenAsStandins { get; }

        #endregion

        #region events and handler registration

        ///<summary>Triggered when the command changes so that guis know to refresh.</summary>
        event CommandChanged OnChange;

        /// <summary>Attaches a callback associated with the trigger.</summary>
        /// <param name="mode">Indicates when to call the callback.</param>
        void registerTrigger( CommandMode mode, object callbackObj, string methodName );

        #endregion

        #region Content/Display Members

        ///<summary>Retrieves a string that is used to represent the command on the UI.</summary>
        string getText( CommandMode mode );

        ///<summary>Gets an associated image for the command if one exist.</summary>
        Uri getImageUrl( CommandMode mode );

        /// <summary>Gets a sub commands that are used for inheriting context from this particular command.</summary>
        System.Collections.IList Children { get; }

        #endregion

        #region State Members

        ///<summary>Enables or disables the current command.</summary>
        bool Enabled { get; set; }

        ///<summary>Treat as an app call.</summary>
        void triggerHighlight();

        ///<summary>Treat as an app call.</summary>
        void triggerSelection();

        #endregion
    }
}
