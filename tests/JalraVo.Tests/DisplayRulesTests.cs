using System.Text.Json;
using JalraVo.Models;
using JalraVo.Services;
using Xunit;

namespace JalraVo.Tests;

public sealed class DisplayRulesTests
{
    [Fact]
    public void RankComesFromTheExperienceTable()
    {
        // Experience below zero counts as rank 1; rank 2 starts exactly at 700.
        Assert.Equal(1, WarfaceRankCalculator.FromExperience(-5));
        Assert.Equal(1, WarfaceRankCalculator.FromExperience(699));
        Assert.Equal(2, WarfaceRankCalculator.FromExperience(700));
        Assert.Equal(49, WarfaceRankCalculator.FromExperience(2_796_399));
        Assert.Equal(50, WarfaceRankCalculator.FromExperience(2_796_400));
        // 28 728 000 is the top rank's threshold; anything above, up to long.MaxValue, stays at
        // 100 without overflowing.
        Assert.Equal(100, WarfaceRankCalculator.FromExperience(28_728_000));
        Assert.Equal(100, WarfaceRankCalculator.FromExperience(long.MaxValue));
    }

    [Fact]
    public void ProgressAndExperienceLeftStopAtTheTop()
    {
        // Halfway between rank 50 (2 796 400) and rank 51 (3 025 300).
        Assert.Equal(50d, WarfaceRankCalculator.ProgressToNextRank(2_910_850, 50));
        // 3 025 300 − 2 910 850 = 114 450, which is also half of the 228 900 span.
        Assert.Equal(114_450, WarfaceRankCalculator.ExperienceRemaining(2_910_850, 50));
        foreach (var experience in new[] { 28_728_000L, 40_000_000L })
        {
            // Rank 100 has no next rank, so progress reads full and nothing is left, even past the
            // threshold.
            Assert.Equal(100d, WarfaceRankCalculator.ProgressToNextRank(experience, 100));
            Assert.Equal(0, WarfaceRankCalculator.ExperienceRemaining(experience, 100));
        }
    }

    [Fact]
    public void ShopOfferTexts()
    {
        // A quantity wins over an expiration in DurationText.
        Assert.Equal("5 шт.", new ShopOffer { Quantity = 5, Expiration = "7 day" }.DurationText);
        Assert.Equal("7 дн.", new ShopOffer { Expiration = "7 day" }.DurationText);
        Assert.Equal("3 ч.", new ShopOffer { Expiration = "3 hour" }.DurationText);
        // With no expiration the offer is permanent.
        Assert.Equal("Навсегда", new ShopOffer().DurationText);
        Assert.Equal("", new ShopOffer().DiscountText);
        Assert.Equal("-15%", new ShopOffer { Discount = 15 }.DiscountText);
        Assert.Equal("", new ShopOffer().RankText);
        // RankText carries its own separator so it can be appended to another text as is.
        Assert.Equal("   ·   ранг 12+", new ShopOffer { Rank = 12 }.RankText);
    }

    [Fact]
    public void PinSummaryListsItsRewards()
    {
        var pin = new AdminPinModel
        {
            Currencies = new() { ["rub"] = 100, ["game_money"] = 500, ["cry_money"] = 0, ["crown_money"] = 20 },
            Items = ["ak47", "m16"],
        };
        // A currency at 0 (cry_money) is left out; the items count as one entry.
        Assert.Equal("100 ₽, 500 WB, 20 C, Предметов: 2", pin.SummaryText);
        Assert.Equal("Без наград", new AdminPinModel().SummaryText);
    }

    [Fact]
    public void LooseJsonValuesAreRead()
    {
        // Kd takes a string or a number; numbers are formatted to two decimals and a missing Kd
        // reads "0.00".
        Assert.Equal("1.25", JsonSerializer.Deserialize<LeaderboardEntry>("""{"kd":"1.25"}""")!.Kd);
        Assert.Equal("1.50", JsonSerializer.Deserialize<LeaderboardEntry>("""{"kd":1.5}""")!.Kd);
        Assert.Equal("0.00", JsonSerializer.Deserialize<LeaderboardEntry>("{}")!.Kd);

        // Id takes a number, string or boolean as text, while JSON null stays null.
        string? Id(string json) => JsonSerializer.Deserialize<LuckyWheelPrizeItem>($$"""{"id":{{json}}}""")!.Id;
        Assert.Equal("42", Id("42"));
        Assert.Equal("a7", Id("\"a7\""));
        Assert.Equal("true", Id("true"));
        Assert.Equal("false", Id("false"));
        Assert.Null(Id("null"));
    }
}
