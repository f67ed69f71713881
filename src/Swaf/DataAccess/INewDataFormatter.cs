using Swaf.CodeGen;

namespace Swaf.DataAccess
{
    /// <summary>
    /// Provides a contract between a blurb service and the design code gen system.  
    /// In many cases a formatter is required by the the blurb service.
    ///</summary>
    public interface INewDataFormatter
    {
        /// <summary>
        /// Gets the Dataformatter class code needed for a blurb service method
        /// implementation.
        ///</summary>
        string FormatterClassCode { get; }


        /// <summary>
        /// Gets the Dataformatter Class Name.
        ///</summary>
        string FormatterClassName { get; }

    }
}
