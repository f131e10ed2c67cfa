/*
 * Tests isCovered directly with fixed rectangles, without calling Windows.
 */
using Rendering_Window;
using Window_Visibility_Check;
using Xunit;

public class VisibilityTests
{
    static WinApi.RECT rect(int left, int top, int right, int bottom)
    {
        return new WinApi.RECT { Left = left, Top = top, Right = right, Bottom = bottom };
    }

    [Fact]
    public void twoWindowsCoverTheScreenOnlyTogether()
    {
        WinApi.RECT screen = rect(0, 0, 1920, 1040);
        WinApi.RECT leftHalf = rect(-8, -8, 960, 1048);
        WinApi.RECT rightHalf = rect(900, 0, 1930, 1040);

        Assert.False(WindowVisibilityChecker.isCovered(screen, new[] { leftHalf }));
        // The left half leaves (960, 0, 1920, 1040) uncovered; the right half, which overlaps from
        // x = 900, removes that last piece.
        Assert.True(WindowVisibilityChecker.isCovered(screen, new[] { leftHalf, rightHalf }));
    }

    [Fact]
    public void aGapBetweenWindowsLeavesTheScreenVisible()
    {
        WinApi.RECT screen = rect(0, 0, 1920, 1040);

        // A one-pixel row from 500 to 501, and then a one-pixel column from 1000 to 1001, stays
        // uncovered.
        Assert.False(WindowVisibilityChecker.isCovered(screen, new[] { rect(0, 0, 1920, 500), rect(0, 501, 1920, 1040) }));
        Assert.False(WindowVisibilityChecker.isCovered(screen, new[] { rect(0, 0, 1000, 1040), rect(1001, 0, 1920, 1040) }));
    }
}
