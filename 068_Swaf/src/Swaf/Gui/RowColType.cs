/*
 * Declares whether an entry is of column type or of row type.
 */
namespace Swaf.Gui
{
	public enum RowColType{colType,rowType}
}
