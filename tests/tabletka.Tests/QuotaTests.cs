using App.Services;
using Xunit;

namespace tabletka.Tests;

public class QuotaTests
{
    [Fact]
    public void Remaining_IsTheUnusedShareOfTheLimit()
    {
        var quota = new Quota("traffic", "GB", 30, 120);
        Assert.Equal(0.75, quota.Remaining, 6);
        Assert.Equal(75, quota.PercentRemaining);
    }

    [Theory]
    [InlineData(150, 120)]   // overuse clamps to nothing left
    [InlineData(5, 0)]       // zero limit
    [InlineData(5, -10)]     // negative limit
    [InlineData(5, double.NaN)]
    public void Remaining_IsZeroForOveruseAndForLimitsThatAreNotPositive(double used, double limit)
    {
        var quota = new Quota("traffic", "GB", used, limit);
        Assert.Equal(0, quota.Remaining);
        Assert.Equal(0, quota.PercentRemaining);
    }
}
