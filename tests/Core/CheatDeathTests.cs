/*
 * Checks CheatDeath, which turns a lethal hit into one that leaves a single life, blocks hits
 * during a short immunity after a save, and then refuses to save again until its cooldown runs
 * out.
 */
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class CheatDeathTests
{
    /// <summary>
    /// Wraps OnDamage and asserts that a Pass result leaves the damage amount unchanged.
    /// </summary>
    static SaveResult Hit(CheatDeath c, float amount, float current, float now, bool curse = false)
    {
        var before = amount;
        var r = c.OnDamage(ref amount, current, now, curse);
        if (r == SaveResult.Pass) Assert.Equal(before, amount);
        return r;
    }

    [Fact]
    public void PassesHitsItMustNotTouch()
    {
        var c = new CheatDeath();
        Assert.Equal(SaveResult.Pass, Hit(c, 10f, 50f, 0f));          // not lethal
        Assert.Equal(SaveResult.Pass, Hit(c, 90f, 50f, 0f, true));    // one-hit curse
        Assert.Equal(SaveResult.Pass, Hit(c, 0f, 50f, 0f));
        Assert.Equal(SaveResult.Pass, Hit(c, 90f, 0f, 0f));           // already dead
        Assert.Equal(SaveResult.Pass, Hit(new CheatDeath { Enabled = false }, 90f, 50f, 0f));
        Assert.Equal(0, c.Saves);
    }

    [Fact]
    public void SavesALethalHitLeavingOneLife()
    {
        var c = new CheatDeath();
        float amount = 50f;
        // 50 damage against 37 life is cut to 36, so exactly one life is left.
        Assert.Equal(SaveResult.Saved, c.OnDamage(ref amount, 37f, 5f, false));
        Assert.Equal(36f, amount);
        Assert.Equal(1, c.Saves);

        amount = 1f;   // damage equal to life is lethal; at one life the hit deals nothing
        Assert.Equal(SaveResult.Saved, new CheatDeath().OnDamage(ref amount, 1f, 0f, false));
        Assert.Equal(0f, amount);
    }

    [Fact]
    public void ImmunityBlocksThenCooldownHoldsTheNextSave()
    {
        var c = new CheatDeath();
        float amount = 50f;
        // A save at time 0 starts both the immunity and the cooldown.
        c.OnDamage(ref amount, 10f, 0f, false);

        amount = 2f;
        // At 0.4 s the immunity still holds, so the hit is blocked and zeroed.
        Assert.Equal(SaveResult.Block, c.OnDamage(ref amount, 1f, 0.4f, false));
        Assert.Equal(0f, amount);
        // By 0.5 s the immunity is over, but the cooldown stops a second save, so the lethal hit
        // goes through.
        Assert.Equal(SaveResult.Pass, Hit(c, 5f, 1f, 0.5f));
        // Half filled at 90 s after a save at 0 means a 180 s cooldown, which is why the hit at
        // 180 is saved again.
        Assert.Equal(0.5f, c.CooldownFill(90f), 3);
        Assert.Equal(SaveResult.Saved, Hit(c, 5f, 1f, 180f));
    }
}
