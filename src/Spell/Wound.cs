using System;
using System.Collections.Generic;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// A cog sitting in one enemy, and the bookkeeping for a set of them.
/// <para>
/// This is the whole mechanic, with nothing of the game in it: a wound has a
/// timer and a recording, and when the timer runs out it is gone and its
/// recording comes back as a number. The game supplies the damage it sees
/// and the moment the cog pops; this decides how full the cog looks, how
/// much it pays out, and what happens when another cog lands on it.
/// </para>
/// <para>
/// Generic in what a wound carries, so the game side can attach its own data.
/// </para>
/// </summary>
public sealed class Wound<T>
{
    /// <summary>
    /// This is the book's key, and there is one wound per enemy.
    /// </summary>
    public long Enemy;
    public ulong Owner;
    public float Start;

    /// <summary>How long it sits before it pops, the full length.</summary>
    public float Duration;

    /// <summary>Damage recorded so far.</summary>
    public float Recorded;

    /// <summary>The enemy's own health at stick time, what the recording fills against.</summary>
    public float MaxHealth;
    public T Payload;

    /// <summary>Hits recorded so far, in HitTicks mode.</summary>
    public int Ticks;

    /// <summary>The damage one tick pays out.</summary>
    public float TickDamage;

    /// <summary>Hit weight gathered that has not yet landed as a whole tick.</summary>
    public float TickCredit;

    /// <summary>Earliest the next damage-over-time tick may land, on this wound's own clock.</summary>
    public float NextDot;

    /// <summary>Which cast made it.</summary>
    public long CastId;

    /// <summary>0 for a cast's own cogs, one more at each split.</summary>
    public int Depth;

    /// <summary>While true the wound never falls due.</summary>
    public bool Frozen;
    public float DueAt => Start + Duration;

    /// <summary>How many cogs this one is shown as.</summary>
    public int Size = 1;

    /// <summary>
    /// Scale multiplies the recorded share in PercentOfDamage mode and the payout in HitTicks mode.
    /// </summary>
    public float Scale = 1f;
}

/// <summary>
/// The set of wounds in a world, one at most per enemy.
/// <para>
/// One cog per enemy is the rule, so timing is by game time on the wound
/// rather than a timer per wound, and a second cog extends the first
/// rather than starting another.
/// </para>
/// </summary>
public sealed class WoundBook<T>
{
    /// <summary>
    /// Keyed by Enemy, so a second cog on the same enemy meets the first.
    /// </summary>
    private readonly Dictionary<long, Wound<T>> _wounds = new();

    public int Count => _wounds.Count;
    public IEnumerable<Wound<T>> All => _wounds.Values;
    public bool Has(long enemy) => _wounds.ContainsKey(enemy);
    public Wound<T>? Get(long enemy) => _wounds.TryGetValue(enemy, out var w) ? w : null;

    /// <summary>
    /// Sticks a cog, or meets the one already there. Meeting it never
    /// changes what it recorded, only how long it waits, extended up to
    /// <paramref name="maxDuration"/>.
    /// </summary>
    public (Wound<T> wound, bool created) Stick(long enemy, ulong owner, float now,
        float duration, float maxDuration, float maxHealth, Func<T> payload)
    {
        if (_wounds.TryGetValue(enemy, out var w))
        {
            // Only the duration moves; owner, start, recording, ticks and payload stay. A duration
            // of 3 with a max of 5 becomes 4, and 4.5 becomes 5. A duration already past the max
            // stays as it is.
            w.Duration = WoundMath.Extend(w.Duration, maxDuration);
            return (w, false);
        }
        // The payload factory is called only here, for a new wound. Duration is floored at 0.05,
        // so a zero or negative duration still gives a wound that falls due almost at once.
        w = new Wound<T>
        {
            Enemy = enemy, Owner = owner, Start = now,
            Duration = System.Math.Max(0.05f, duration),
            MaxHealth = maxHealth, Payload = payload(),
        };
        _wounds[enemy] = w;
        return (w, true);
    }

    /// <summary>Adds a hit's share of what the enemy took, if a cog is there.</summary>
    public bool Record(long enemy, float damage, float share)
        => Record(enemy, damage, WoundMode.PercentOfDamage, share, 0);

    public bool Record(long enemy, float damage, WoundMode mode, float share, int maxTicks)
        => Record(enemy, damage, mode, share, maxTicks, 1f);

    /// <summary>
    /// Adds a hit's share of what the enemy took, if a cog is there.
    /// HitTicks mode counts hits winding the wound up to a cap; PercentOfDamage mode records amount times share.
    /// </summary>
    /// <param name="weight">How much this hit counts, up to 1.</param>
    public bool Record(long enemy, float damage, WoundMode mode, float share, int maxTicks, float weight)
    {
        if (!_wounds.TryGetValue(enemy, out var w)) return false;
        // A hit with no damage or non-finite damage records nothing, even in HitTicks mode, where
        // the amount itself is not used.
        if (damage <= 0 || float.IsNaN(damage) || float.IsInfinity(damage)) return false;
        // A hit with no weight counts for nothing.
        if (float.IsNaN(weight) || weight <= 0f) return false;
        // Capped at 1, so one hit never adds more than a whole tick's worth of credit.
        weight = System.Math.Min(1f, weight);
        if (mode == WoundMode.HitTicks)
        {
            // A cap of 0 or less is taken as 1.
            int cap = System.Math.Max(1, maxTicks);
            // At the cap nothing changes and no credit builds up. Only a full-weight hit still
            // reports true.
            if (w.Ticks >= cap) return weight >= 1f;
            // Weights add up; each whole step lands as a tick.
            w.TickCredit += weight;
            // The small slack lets sums that land just under a whole in float, like 0.3 + 0.3 +
            // 0.4, still count. Weights of 0.5 and 0.5 give one tick and leave the credit at 0.
            int steps = (int)System.Math.Floor(w.TickCredit + 0.0001f);
            if (steps <= 0) return false;
            // Kept from going below 0 when the slack let a sum just under a whole through.
            w.TickCredit = System.Math.Max(0f, w.TickCredit - steps);
            w.Ticks = System.Math.Min(cap, w.Ticks + steps);
        }
        else
            w.Recorded = WoundMath.Record(w.Recorded, damage, share * w.Scale * weight);
        return true;
    }

    /// <summary>
    /// Takes the wounds whose time is up, in the order they fell due.
    /// <para>
    /// Out of the book first, because what the game does for a pop can
    /// itself cause another hit, and that hit should not find a cog here
    /// that is about to be popped again.
    /// </para>
    /// </summary>
    public List<Wound<T>> TakeDue(float now)
    {
        var due = new List<Wound<T>>();
        foreach (var w in _wounds.Values)
            if (!w.Frozen && now >= w.DueAt) due.Add(w);
        // Earliest due comes first, so pops resolve in order. List.Sort is unstable, so equal due
        // times come out in no fixed order.
        due.Sort((a, b) => a.DueAt.CompareTo(b.DueAt));
        foreach (var w in due) _wounds.Remove(w.Enemy);
        return due;
    }

    /// <summary>Takes one out on its own, because its enemy died early.</summary>
    public Wound<T>? Remove(long enemy)
    {
        // Returns null when the enemy has no wound.
        if (!_wounds.TryGetValue(enemy, out var w)) return null;
        _wounds.Remove(enemy);
        return w;
    }

    /// <summary>Takes them all, because the cast is ending or the world is going.</summary>
    public List<Wound<T>> Clear()
    {
        // Copied before the clear, so the caller keeps every wound.
        var all = new List<Wound<T>>(_wounds.Values);
        _wounds.Clear();
        return all;
    }
}

/// <summary>
/// The arithmetic under the wounds, with nothing held and nothing of the game in it.
/// </summary>
public static class WoundMath
{
    /// <summary>A cog's base spin.</summary>
    public const float CogSpin = 432f;

    /// <summary>Spin at an empty and at a full cog.</summary>
    public const float SpinStart = -120f;
    /// <summary>
    /// Both spins are negative, so a fuller cog turns the same way, only faster. Half full reads
    /// -360.
    /// </summary>
    public const float SpinFull = -600f;

    /// <summary>How big a full cog grows.</summary>
    public const float GrowTo = 1.6f;

    /// <summary>On-hit pulse: how long, in seconds, and how big.</summary>
    public const float PulseTime = 0.08f;
    public const float PulseScale = 1.06f;

    /// <summary>How long a fresh stick's squash takes to settle, in seconds.</summary>
    public const float SquashTime = 0.08f;

    /// <summary>
    /// PopTime and PopHeight shape Pop.
    /// </summary>
    public const float PopTime = 0.45f;
    public const float PopHeight = 1.2f;
    public const float RingTime = 0.35f;
    public const float RingFrom = 0.3f;
    public const float RingTo = 1.4f;

    /// <summary>A second cog's worth of time, added by a cog landing.</summary>
    public const float ExtendBy = 1f;

    /// <summary>The most a pop staggers.</summary>
    public const float MaxStagger = 0.06f;

    /// <summary>The fill from which a cog reads as about to pop.</summary>
    public const float AboutToPop = 0.7f;

    private static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;

    /// <summary>Adds a hit's share, or ignores a hit with nothing damaging in it.</summary>
    public static float Record(float recorded, float damage, float share)
    {
        // Zero or negative damage or share leaves the recording as it was.
        if (damage <= 0 || share <= 0) return recorded;
        if (float.IsNaN(damage) || float.IsInfinity(damage)) return recorded;
        return recorded + damage * share;
    }

    /// <summary>
    /// What a wound pays when it pops, by mode: HitTicks pays its tick count times its tick damage times its scale;
    /// PercentOfDamage pays the recording unchanged.
    /// </summary>
    public static float Payout<T>(Wound<T> w, WoundMode mode)
        => mode == WoundMode.HitTicks
            ? w.Ticks * System.Math.Max(0f, w.TickDamage) * w.Scale
            : w.Recorded;

    /// <summary>What a cog pops with: in HitTicks mode its ticks, floored at <paramref name="minTicks"/> for a cast's own cog and at <paramref name="bounceMinTicks"/> for a split one, times its tick damage and scale; else the recording.</summary>
    public static float PopAmount<T>(Wound<T> w, WoundMode mode, int minTicks, int bounceMinTicks = 0)
        => mode == WoundMode.HitTicks
            ? System.Math.Max(w.Ticks, w.Depth == 0 ? minTicks : bounceMinTicks) * System.Math.Max(0f, w.TickDamage) * w.Scale
            : w.Recorded;

    /// <summary>
    /// The minimum-tick floor at a given level: the full floor through <paramref name="fullUntil"/>, a linear fall
    /// to 0 at <paramref name="goneAt"/>, and 0 from there on; a degenerate or reversed span falls straight to 0
    /// past the full region. Ticks, so integer.
    /// </summary>
    public static int FloorAt(int minTicks, int level, int fullUntil, int goneAt)
    {
        // At or below fullUntil the whole floor applies. A negative floor comes back as 0.
        if (minTicks <= 0 || level <= fullUntil) return System.Math.Max(0, minTicks);
        if (level >= goneAt || goneAt <= fullUntil) return 0;
        // With minTicks 4, fullUntil 2 and goneAt 6: level 3 gives 0.75, so 3 ticks; level 4 gives
        // 0.5, so 2; level 5 gives 0.25, so 1.
        float progress = 1f - (float)(level - fullUntil) / (goneAt - fullUntil);
        // Rounds away from zero, so 2.5 ticks becomes 3, not the even 2.
        return (int)System.Math.Round(minTicks * progress, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>How full a cog looks: tick cap reached in HitTicks mode, recording against full health in PercentOfDamage mode.</summary>
    public static float Fill<T>(Wound<T> w, WoundMode mode, int maxTicks, float growAt)
        => mode == WoundMode.HitTicks
            ? Clamp01((float)w.Ticks / System.Math.Max(1, maxTicks))
            : Fill(w.Recorded, w.MaxHealth, growAt);

    /// <summary>
    /// How full a cog looks, 0 empty to 1 full.
    /// <para>
    /// <paramref name="growAt"/> is the fraction of the enemy's health at
    /// which the recording reads full.
    /// </para>
    /// </summary>
    public static float Fill(float recorded, float maxHealth, float growAt)
    {
        // Health below 1 counts as 1 and growAt below 0.01 counts as 0.01, so the cap is never 0.
        // Health 200 at growAt 0.5 reads full at 100 recorded, and 40 recorded reads 0.4.
        float cap = System.Math.Max(1f, maxHealth) * System.Math.Max(0.01f, growAt);
        return Clamp01(recorded / cap);
    }

    /// <summary>Spin at a fill: linear from <see cref="SpinStart"/> empty to <see cref="SpinFull"/> full.</summary>
    public static float Spin(float fill)
        => SpinStart + (SpinFull - SpinStart) * Clamp01(fill);

    /// <summary>How much bigger the cog reads at a fill, eased out, ending at <see cref="GrowTo"/>.</summary>
    public static float Scale(float fill)
    {
        float t = Clamp01(fill);
        // Ease-out: half full already has three quarters of the growth, a scale of 1.45.
        float ease = 1f - (1f - t) * (1f - t);
        return 1f + (GrowTo - 1f) * ease;
    }

    /// <summary>
    /// What one damage-over-time tick adds, for a cog of this damage: a fixed share, a share growing with the
    /// ticks, or nothing when the pop alone pays.
    /// </summary>
    public static float DotDamage(WoundDotMode mode, float cogDamage, float fraction, int ticks)
        => mode switch
        {
            WoundDotMode.TicksPlusPop => System.Math.Max(0f, cogDamage) * fraction,
            WoundDotMode.PopOnly => 0f,
            _ => System.Math.Max(0f, cogDamage) * fraction * (1f + 0.2f * System.Math.Max(0, ticks)),
        };

    /// <summary>
    /// The share of the pop a damage-over-time mode leaves to the pop itself: half with growing ticks, none with
    /// ticks only, all of it otherwise.
    /// </summary>
    public static float PopShare(WoundDotMode mode) => mode switch
    {
        WoundDotMode.GrowingTicks => 0.5f,
        WoundDotMode.TicksOnly => 0f,
        _ => 1f,
    };

    /// <summary>How big a cog reads at a given fill, between min and max.</summary>
    public static float Size(float fill, float min, float max)
        => min + (max - min) * Clamp01(fill);

    /// <summary>
    /// Spin shown for a fill: it reaches full spin at <see cref="AboutToPop"/> and stays there.
    /// </summary>
    public static float SpinFor(float fill)
    {
        // Fill 0.35 is half of AboutToPop, so it spins at -360. From 0.7 on it spins at -600.
        // Negative fill is clamped inside Spin.
        float t = fill >= AboutToPop ? 1f : fill / AboutToPop;
        return Spin(t);
    }

    /// <summary>
    /// A pulsing halo radius once the cog reads <see cref="AboutToPop"/>, zero before.
    /// </summary>
    public static float Halo(float fill, float now)
    {
        if (fill < AboutToPop) return 0f;
        // Four swings a second around 0.55, by 0.35 either way, so from 0.2 to 0.9.
        return 0.55f + 0.35f * System.MathF.Sin(now * 4f * 2f * System.MathF.PI);
    }

    /// <summary>
    /// The cog's own light at a given fill: reading fuller, it shines a little brighter.
    /// </summary>
    public static float Emission(float fill) => 1f + 0.8f * Clamp01(fill);

    /// <summary>
    /// A hit nudges the cog bigger for <see cref="PulseTime"/>, so it reads as struck rather than steady.
    /// </summary>
    public static float Pulse(float sinceHit) => sinceHit >= 0 && sinceHit < PulseTime ? PulseScale : 1f;

    /// <summary>A fresh stick's squash: a fresh cog starts a fifth bigger and settles back to 1 over
    /// <see cref="SquashTime"/>.</summary>
    public static float Squash(float age) => 1f + 0.2f * (1f - Clamp01(age / SquashTime));

    /// <summary>How long a cog streaks behind while it is on the way, in seconds, from how fast it spins:
    /// the faster the spin the longer the fade, clamped between 0.05 and 0.4.</summary>
    public static float SmearFade(float spin) => System.MathF.Max(0.05f, System.MathF.Min(0.4f, 0.4f * System.MathF.Abs(spin) / 1400f));

    /// <summary>A landed cog adds <see cref="ExtendBy"/>: capped at <paramref name="max"/>,
    /// so a second cog tops the wound up rather than restarting it, and never shortens it.</summary>
    public static float Extend(float duration, float max)
        => System.Math.Max(duration, System.Math.Min(max, duration + ExtendBy));

    /// <summary>
    /// Pop and ring.
    /// <para>
    /// The pop is the ease-out quadratic, <c>2t - t²</c>, rather than a bare
    /// <c>t²</c>: it leaves fast and eases to a stop at the top. At a third
    /// of the way through it has covered 56% of the height, where the square
    /// had covered 11%. The ring grows linearly and the pop fades as
    /// <c>1 - t²</c>.
    /// </para>
    /// </summary>
    public static (float up, float grow, float fade) Pop(float age)
    {
        // Age is held between 0 and PopTime, so after the pop the values stay at the top: up is
        // PopHeight, grow is 0.35 and fade is 0.
        if (age >= PopTime) age = PopTime;
        if (age < 0f) age = 0f;
        float t = age / PopTime;
        return (PopHeight * (2f * t - t * t), 0.35f * t, 1f - t * t);
    }

    /// <summary>Ring, out and away with it. Decelerated: see <see cref="Pop"/> for why.</summary>
    public static (float size, float alpha) Ring(float age)
    {
        if (age >= RingTime) age = RingTime;
        if (age < 0f) age = 0f;
        float t = age / RingTime;
        float ease = 1f - (1f - t) * (1f - t) * (1f - t);  // ease-out, cubic: the ring's own motion is sharp at first and slow at the end
        // Halfway through, ease is 0.875 and the size 1.2625, while alpha has only fallen to 0.5.
        return (RingFrom + (RingTo - RingFrom) * ease, 1f - t);
    }

    /// <summary>How far a pop staggers at this distance: growing with distance, <see cref="MaxStagger"/> at the radius and beyond.</summary>
    public static float Stagger(float distance, float radius)
        => radius <= 0 ? 0 : MaxStagger * Clamp01(distance / radius);
}

/// <summary>
/// Picking what a cog lands on.
/// </summary>
public static class WoundTarget
{
    /// <summary>The distance cost of a target, anything not an enemy pushed well behind the enemies.</summary>
    public static float Preference(float sqrDistance, bool isEnemy)
        => isEnemy ? sqrDistance : sqrDistance + 10000f;

    /// <summary>What a cog is placed by: the first of these that is there.</summary>
    public static T? Pick<T>(T? fromEnemy, T? onObject, T? inParent, T? inChildren) where T : class
        => fromEnemy ?? onObject ?? inParent ?? inChildren;

    /// <summary>
    /// Everything alive within <paramref name="range"/> of a point, enemies
    /// first and then statues, each once by key, scored by squared distance.
    /// </summary>
    public static IEnumerable<(T entry, float cost)> Around<T>(
        IEnumerable<T> enemies, IEnumerable<T> statues,
        Func<T, long> key, Func<T, (float x, float z)> position,
        Func<T, bool> alive, float atX, float atZ, float range)
    {
        // One seen set covers both groups, so a statue sharing a key with an enemy already taken
        // is skipped. A dead entry is dropped before its key is marked, so a live one under the
        // same key still counts.
        var seen = new HashSet<long>();
        // Distances are compared squared, so no square root is taken per entry.
        float r2 = range * range;
        foreach (var group in new[] { enemies, statues })
            foreach (var e in group)
            {
                // Lazy: nothing is read and no delegate is called until the caller enumerates.
                if (e is null || !alive(e) || !seen.Add(key(e))) continue;
                var (x, z) = position(e);
                float cost = (x - atX) * (x - atX) + (z - atZ) * (z - atZ);
                // Distance is measured on x and z only; height plays no part.
                if (cost <= r2) yield return (e, cost);
            }
    }

    /// <summary>
    /// How a chain scores its next target, lower is better: by distance, or,
    /// seeking the healthy, by most health first with those under
    /// <paramref name="minFraction"/> of their health last and anything not
    /// an enemy after all, distance breaking ties.
    /// </summary>
    public static float ChainScore(bool seekHealthy, float sqrDistance, bool isEnemy, float health, float maxHealth, float minFraction)
    {
        float distance = Preference(sqrDistance, isEnemy);
        if (!seekHealthy) return distance;
        // When seeking the healthy, health 500 scores -500 and beats health 400 at -400. Being
        // under minFraction adds 1e8 and not being an enemy adds 1e9, so those come last, in that
        // order.
        float score = -System.Math.Max(0f, health) + (isEnemy ? 0f : 1e9f);
        if (maxHealth > 0f && health < maxHealth * minFraction) score += 1e8f;
        return score + distance * 1e-6f;
    }
}

/// <summary>
/// Our own variants of the spell: their ids, names, descriptions and the
/// numbers behind them.
/// </summary>
public static class WoundVariants
{
    /// <summary>The variant in which a wounded enemy's cog jumps on when it dies early.</summary>
    public const int Overkill = 204;

    /// <summary>The variant in which a popped wound fans out to nearby unwounded enemies.</summary>
    public const int Chain = 205;

    public const int Haste = 206;
    /// <summary>
    /// Shown to players as "Explosion". Keys use the id, not this name.
    /// </summary>
    public const int ExtraCog = 207;

    /// <summary>How far an overkill cog jumps, in metres.</summary>
    public const float OverkillRange = 4f;

    /// <summary>How far a haste cog reaches for a teammate.</summary>
    public const float HasteReach = 12f;

    /// <summary>How long a solo haste lasts, in seconds.</summary>
    public const float HasteSoloDuration = 1.5f;

    /// <summary>How long a haste lasts, in seconds.</summary>
    public const float HasteDuration = 3f;

    /// <summary>Cast speed while hasted.</summary>
    public const float HasteCastSpeed = 1.25f;

    /// <summary>How far a split jumps to its nearest unwounded neighbours.</summary>
    public const float ChainRange = 6f;

    public const float ExtraFan = 12f;

    /// <summary>
    /// An unknown id reads as "?", with an empty description.
    /// </summary>
    public static string Name(int v) => v switch
    {
        Overkill => "Overkill",
        Chain => "Chain",
        Haste => "Haste",
        ExtraCog => "Explosion",
        _ => "?",
    };

    public static string Description(int v) => v switch
    {
        Overkill => "When a wounded enemy dies early, its cog jumps to the nearest enemy within 4 m, keeping what it recorded; its timer starts again.",
        Chain => "When a wound pops, its cog splits on to the 2 nearest enemies without a cog (60% as much each), up to 2 times; when a wounded enemy dies early, its cog moves on to the nearest one, keeping its ticks.",
        Haste => "Each cast also throws a cog at a teammate: +25% cast speed for 3 s. Solo: each pop hastes you through your next cast.",
        ExtraCog => "A popping cog explodes, hitting the enemies around it; the bigger the cog, the wider the blast.",
        _ => "",
    };

    /// <summary>Our own ids, so a vanilla perk is never mistaken for one.</summary>
    public static readonly int[] Ours = { Overkill, Chain, Haste, ExtraCog };

    /// <summary>True while the player has it fewer times than the cap.</summary>
    public static bool Offerable(int picks, int maxStacks) => picks < maxStacks;

    /// <summary>How many times a variant can be picked: once.</summary>
    public static int MaxStacks(int v, int splitMax = 3) => 1;

    /// <summary>How many cogs a direct hit that made a new wound throws out.</summary>
    public static int SplitCount(bool directHit, bool isNew, int splitOnHit) => directHit && isNew ? System.Math.Max(0, splitOnHit) : 0;

    /// <summary>How many cogs a new wound of generation <paramref name="gen"/> throws out.</summary>
    public static int Splits(int gen, bool isNew, int splitOnHit, int picks, int maxPicks) => isNew && gen >= 0 && gen < Generations(picks, maxPicks) ? System.Math.Max(0, splitOnHit) : 0;
    /// <summary>
    /// One for the first throw plus the picks, with picks held between 0 and maxPicks. Picks 2 of 3
    /// gives 3, and picks 5 of 3 gives 4.
    /// </summary>
    public static int Generations(int picks, int maxPicks) => 1 + System.Math.Max(0, System.Math.Min(picks, System.Math.Max(0, maxPicks)));
    public static int CogsPerHit(int splitOnHit, int generations)
    {
        // The total is 1 + s + s² + ... up to s to the power of generations. Split 2 over 2
        // generations gives 1 + 2 + 4 = 7, and split 0 gives 1.
        int total = 1, level = 1;
        for (int g = 0; g < generations; g++) { level *= System.Math.Max(0, splitOnHit); total += level; }
        return total;
    }

    /// <summary>How big a cog of a generation is: <paramref name="perGen"/> to the power of the generation.</summary>
    public static float SplitScale(int gen, float perGen) => (float)System.Math.Pow(System.Math.Max(0f, perGen), System.Math.Max(0, gen));

    /// <summary>How many cogs can leave one pop, over the whole chain, counting the original.</summary>
    public static int ChainCogsPerCast(int fanOut, int maxBounces)
    {
        int total = 1, level = 1;
        // Fan-out is floored at 1, so each bounce adds at least one cog. Fan-out 2 over 2 bounces
        // gives 7, and fan-out 0 gives 1 + 1 + 1 = 3.
        for (int b = 0; b < System.Math.Max(0, maxBounces); b++) { level *= System.Math.Max(1, fanOut); total += level; }
        return total;
    }

    /// <summary>How a chain cog at a depth is scaled: <paramref name="falloff"/> to the power of the depth.</summary>
    public static float ChainScale(int depth, float falloff) => (float)System.Math.Pow(System.Math.Max(0f, falloff), System.Math.Max(0, depth));

    /// <summary>How many enemies a popping cog splits on to: none without chain or past the last bounce, else at least one.</summary>
    public static int ChainTargets(bool hasChain, int depth, int maxBounces, int fanOut)
        => !hasChain || depth >= maxBounces ? 0 : System.Math.Max(1, fanOut);

    /// <summary>Whether a wound's cog jumps on when its enemy dies early.</summary>
    public static bool CarriesOnDeath(bool hasOverkill, bool hasChain, bool chainCarries)
        => hasOverkill || hasChain && chainCarries;

    /// <summary>Whether an arc plants its cog: only when enabled, never from an arc's own cog, and never on a wounded target.</summary>
    public static bool ArcPlants(bool enabled, bool sourceIsArcCog, bool targetWounded)
        => enabled && !sourceIsArcCog && !targetWounded;
}

/// <summary>The cog's hotkey setting, moved off the key it used to have.</summary>
public static class WoundHotkey
{
    /// <summary>The key the cog is cast with by default.</summary>
    public const string Default = "K";

    /// <summary>The key it used to default to.</summary>
    public const string Old = "B";

    /// <summary>What a configured value means now: empty or the old key becomes the default, anything else is kept.</summary>
    public static string Migrate(string? configured)
    {
        // Null reads as empty, and the value is trimmed. The old key matches in any case, so "b"
        // becomes "K" and " J " comes back as "J".
        string v = configured?.Trim() ?? "";
        return v.Length == 0 || string.Equals(v, Old, System.StringComparison.OrdinalIgnoreCase) ? Default : v;
    }
}
