using System;


namespace Swaf.Gui
{
    /// <summary>Type of values.</summary>
    public enum RowColType
    {
        /// <summary>
        /// Column values.
        /// </summary>
        colType,
        /// <summary>
        /// Row values.
        /// </summary>
        rowType,
    }
}
