namespace Swaf.Gui
{
    ///<summary>A widget that shows the pages of a list.</summary>
    public interface IPaginationDisplay : IWidget
    {
        /// <summary>
        /// Sets the total element count, the page size and the current page.
        /// </summary>
        void setupPagination( int totalElements, int elementsPerPage, int currentPage );
    }
}
