/*
 * Checks Grid paging over 45 rows: size 20, page 2 spans rows 20 to 40 and heads a TABLE fragment;
 * size 0 falls back to 20, and page 5 snaps to rows 40 to 45.
 */
using BelleRia;
using Xunit;

namespace Enterprise.Tests
{
    public class GridTests
    {
        [Fact]
        public void PageWindowAndHead()
        {
            Grid g = new Grid(20, 2, 45);
            Assert.Equal(20, g.BeginRow);
            Assert.Equal(40, g.EndRow);
            Assert.Equal("<TABLE><Count>45</Count><PageSize>20</PageSize><CurrentPage>1</CurrentPage>", g.GridHead.ToString());
        }

        [Fact]
        public void PastTheEndSnapsToLastBoundaryAndSizeFallsBack()
        {
            Grid g = new Grid(0, 5, 45);
            Assert.Equal(20, g.PageSize);
            Assert.Equal(40, g.BeginRow);
            Assert.Equal(45, g.EndRow);
        }
    }
}
