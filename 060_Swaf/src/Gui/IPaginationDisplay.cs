/*
 * A widget that shows paging from the total count, page size and current page.
 */
namespace Swaf.Gui
{
	public interface IPaginationDisplay : IWidget
	{
		void setupPagination(int totalElements, int elementsPerPage, int currentPage);
	}

}
