/*
 * Turns a page size, one-based page number and row total into zero-based row bounds and starts an
 * XML-style header holding the total, page size and zero-based page index.
 */
using System.Linq;
using System.Text;

namespace BelleRia
{
    public class Grid
    {      
        public int BeginRow = 0;
        public int EndRow = 0;
        public int PageSize = 0;
        public int TotalCounts = 0;
        public StringBuilder GridHead = new StringBuilder();
        public Grid() { }
        public Grid(int pageSize, int CurrentPage, int TotalCount)
        {            
            StringBuilder gridHead = new StringBuilder();
            PageSize = pageSize > 0 ? pageSize : 20;
            CurrentPage = CurrentPage - 1;
            CurrentPage = CurrentPage < 0 ? 0 : CurrentPage;
            // With size 20 and 45 rows, page 3 gives rows 40 to 45. Page 10 overshoots and is
            // moved to the last partial page, 40 to 45. With exactly 40 rows an overshoot gives 40
            // to 40, an empty page.
            BeginRow = CurrentPage * PageSize > TotalCount ? TotalCount - TotalCount % PageSize : CurrentPage * PageSize;
            EndRow = BeginRow + PageSize > TotalCount ? TotalCount : BeginRow + PageSize;
            TotalCounts = TotalCount;
            gridHead.Append("<TABLE>");
            gridHead.Append("<Count>" + TotalCount + "</Count>");
            gridHead.Append("<PageSize>" + PageSize.ToString() + "</PageSize>");
            gridHead.Append("<CurrentPage>" + CurrentPage.ToString() + "</CurrentPage>");
            GridHead.Append(gridHead);
        }
    }
}
