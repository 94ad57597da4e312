using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class LastGrainSettingsTests
{
    [Theory]
    [InlineData(0.7f, 0.3f)]
    [InlineData(1.5f, 0.01f)]
    [InlineData(-1f, 1f)]
    public void SpeedMultiplierIsTheRestClamped(float slow, float expected) =>
        Assert.Equal(expected, new LastGrainSettings { SlowFactor = slow }.SpeedMultiplier, 4);
}
