/*
 * Converts experience to a rank and reports progress toward the next rank, using one ascending
 * table whose entry at index i is the experience where rank i+1 starts. FromExperience finds the
 * rank, and the other methods take that rank and read its bounds from the same table.
 */
using System;

namespace JalraVo.Services;

internal static class WarfaceRankCalculator
{
    private static readonly long[] ExperienceThresholds =
    [
        0L, 700L, 1400L, 2400L, 3900L, 5800L, 8100L, 11100L, 14600L, 18800L, 23800L,
        29600L, 36300L, 44100L, 53000L, 63000L, 74500L, 87400L, 102000L, 118400L,
        136700L, 157200L, 180000L, 205200L, 233300L, 264400L, 298700L, 336500L,
        378000L, 423700L, 473700L, 528400L, 588200L, 653400L, 724400L, 801600L,
        885500L, 976400L, 1074800L, 1181100L, 1296000L, 1419700L, 1552900L,
        1696200L, 1849900L, 2014800L, 2191200L, 2380000L, 2581500L, 2796400L,
        3025300L, 3268800L, 3527500L, 3801900L, 4092800L, 4400600L, 4726000L,
        5069500L, 5431800L, 6000000L, 6568200L, 7136400L, 7704600L, 8272800L,
        8841000L, 9409200L, 9977400L, 10545600L, 11113800L, 11682000L, 12250200L,
        12818400L, 13386600L, 13954800L, 14523000L, 15091200L, 15659400L,
        16227600L, 16795800L, 17364000L, 17932200L, 18500400L, 19068600L,
        19636800L, 20205000L, 20773200L, 21341400L, 21909600L, 22477800L,
        23046000L, 23614200L, 24182400L, 24750600L, 25318800L, 25887000L,
        26455200L, 27023400L, 27591600L, 28159800L, 28728000L
    ];

    public static int FromExperience(long experience)
    {
        var safeExperience = Math.Max(0L, experience);
        // BinarySearch needs the table sorted ascending. An exact hit returns its index, so 700
        // gives rank 2; a miss returns the complement of the first larger entry's index.
        var index = Array.BinarySearch(ExperienceThresholds, safeExperience);
        if (index < 0)
        {
            // Example: 1000 lies between 700 and 1400, so the search returns ~2, index becomes 1
            // and the rank is 2. Experience above the last entry yields the last index.
            index = ~index - 1;
        }

        return Math.Clamp(index + 1, 1, ExperienceThresholds.Length);
    }
    public static double ProgressToNextRank(long experience, int rank)
    {
        // At or beyond the top rank there is no next threshold, so progress is reported as full.
        if (rank >= ExperienceThresholds.Length)
        {
            return 100d;
        }

        var current = ExperienceThresholds[Math.Clamp(rank - 1, 0, ExperienceThresholds.Length - 1)];
        var next = ExperienceThresholds[rank];
        // Example: 1000 experience at rank 2 gives (1000−700)·100/(1400−700) ≈ 42.9. Max guards a
        // zero-width step, and the clamp bounds the result when the experience doesn't match the
        // rank.
        return Math.Clamp((experience - current) * 100d / Math.Max(1L, next - current), 0d, 100d);
    }
    public static long CurrentRankExperience(int rank) => ExperienceThresholds[Math.Clamp(rank - 1, 0, ExperienceThresholds.Length - 1)];

    public static long NextRankExperience(int rank) => rank < ExperienceThresholds.Length ? ExperienceThresholds[rank] : ExperienceThresholds[^1];

    /// <summary>
    /// Example: 1000 experience at rank 2 leaves 1400−1000 = 400; at the top rank the result is 0.
    /// </summary>
    public static long ExperienceRemaining(long experience, int rank) => rank < ExperienceThresholds.Length ? Math.Max(0L, NextRankExperience(rank) - experience) : 0L;
}
