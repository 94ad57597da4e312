namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The compression bubble's last trick: a hit that would kill the player instead reduces their
/// life to one, at most once per cooldown.
/// </summary>
/// <remarks>
/// <para>Every hit they take afterwards inside the immunity window does nothing at all.</para>
/// <para>A hit that does not kill is not saved, and while the one-hit curse is running the
/// save never interferes.</para>
/// </remarks>
public sealed class CheatDeath
{
    /// <summary>Whether saves happen at all.</summary>
    public bool Enabled = true;

    /// <summary>Seconds the stored save takes to regenerate.</summary>
    public float Cooldown = 180f;

    /// <summary>Seconds after a save during which further hits do nothing.</summary>
    public float Immunity = 0.5f;

    /// <summary>When the last save fired — <see cref="float.NegativeInfinity"/> until one has.</summary>
    public float LastSave { get; private set; } = float.NegativeInfinity;

    /// <summary>Until when incoming damage is nulled — <see cref="float.NegativeInfinity"/> until a save happens.</summary>
    public float ImmuneUntil { get; private set; } = float.NegativeInfinity;

    /// <summary>How many times the save has fired.</summary>
    public int Saves { get; private set; }

    /// <summary>
    /// Ready from the start, since now minus negative infinity is infinite. A cooldown of zero or
    /// less is always ready.
    /// </summary>
    public bool Ready(float now) => Enabled && now - LastSave >= Cooldown;
    public bool Immune(float now) => now < ImmuneUntil;

    /// <summary>Decides a hit. <paramref name="amount"/> is the incoming damage, and is changed to what should be dealt.</summary>
    public SaveResult OnDamage(ref float amount, float current, float now, bool oneHitCurse)
    {
        // The curse, zero damage and an already-dead player all pass untouched, even inside
        // immunity.
        if (!Enabled || oneHitCurse || amount <= 0f || current <= 0f) return SaveResult.Pass;
        // Immunity comes before the lethality check, so every hit in the window is nulled, lethal
        // or not.
        if (Immune(now)) { amount = 0f; return SaveResult.Block; }
        // Damage equal to current life counts as lethal.
        if (amount < current || !Ready(now)) return SaveResult.Pass;

        // E.g. current 37 and amount 50 deal 36, leaving 1. At or below 1 life the hit deals 0.
        amount = System.Math.Max(0f, current - 1f);
        // Recharge restarts the moment a save fires, not when immunity ends.
        LastSave = now;
        // A negative Immunity gives no window at all.
        ImmuneUntil = now + System.Math.Max(0f, Immunity);
        Saves++;
        return SaveResult.Saved;
    }

    /// <summary>0..1 progress of the stored save back to readiness, for the unit
    /// status bar's cog — clamped and safe against negative or undefined cooldowns.</summary>
    public float CooldownFill(float now)
    {
        // Full before any save has fired, and with a zero or negative cooldown.
        if (float.IsNegativeInfinity(LastSave) || Cooldown <= 0f) return 1f;
        return System.Math.Clamp((now - LastSave) / Cooldown, 0f, 1f);
    }

    /// <summary>Re-arms the save without a cooldown having to run out, and ends any immunity.</summary>
    public void Reset()
    {
        // Saves keeps its count.
        LastSave = float.NegativeInfinity;
        ImmuneUntil = float.NegativeInfinity;
    }
}
