/*
 * Feeds integers into StatisticsValue(10, 5) and checks its average, mode, median and maximum,
 * using bins that the tests' own comments give as five wide.
 */
using Xunit;

public class StatisticsValueTests
{
    static StatisticsValue measured(params int[] values)
    {
        var statistics = new StatisticsValue(10, 5);
        foreach (var value in values)
        {
            statistics.Add(value);
        }
        return statistics;
    }

    [Fact]
    public void AverageModeAndMedianOfAnOddCount()
    {
        // 区間 : 0-4 が1つ、10-14 が2つ、30-34 が2つ
        var statistics = measured(3, 12, 12, 30, 31);
        // (3+12+12+30+31)/5 = 17.6, and 17 shows the average is cut down to an integer.
        Assert.Equal(17, statistics.ave);
        // Bins 10-14 and 30-34 tie at two values each, and the lower bin's start, 10, wins.
        Assert.Equal(10, statistics.mod);
        Assert.Equal(10, statistics.med);
    }

    [Fact]
    public void AverageModeAndMedianOfAnEvenCountTakeTheMiddleOfTwoBins()
    {
        // 区間 : 5-9 が2つ、10-14 が1つ、範囲外は最後の区間
        var statistics = measured(7, 7, 12, 1000);
        // 1026/4 = 256.5, cut down to 256.
        Assert.Equal(256, statistics.ave);
        Assert.Equal(5, statistics.mod);
        // The two middle values sit in bins 5 and 10, and (5+10)/2 gives 7.
        Assert.Equal(7, statistics.med);
        Assert.Equal(1000, statistics.max);
    }
}
