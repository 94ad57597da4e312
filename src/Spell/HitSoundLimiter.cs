namespace SpellBrigadeHourglassMage.Spell;

/// Thins out a spell's hit sounds when one spell keeps hitting something while it flies.
/// Only the closest hit inside each gap is played and the others are dropped.
public sealed class HitSoundLimiter
{
    public const float MaxAge = 0.2f;

    bool _has;
    /// <summary>
    /// _last starts at -10 so the first take is never throttled at any rate above 0.1 per second.
    /// </summary>
    float _x, _y, _z, _dist, _at, _last = -10f;

    public bool HasPending => _has;

    public void Offer(float x, float y, float z, float distSq, float now)
    {
        // Held long past its moment, it is no longer about the hit it was left with.
        if (_has && now - _at > MaxAge) _has = false;
        // A farther hit never displaces the pending one; an equally near one replaces it.
        if (_has && distSq > _dist) return;
        _has = true; _x = x; _y = y; _z = z; _dist = distSq; _at = now;
    }

    public bool TryTake(float now, float maxPerSecond, out float x, out float y, out float z)
    {
        x = _x; y = _y; z = _z;
        if (!_has) return false;
        if (now - _at > MaxAge || maxPerSecond <= 0) { _has = false; return false; }
        // If the clock runs backwards, the rate check is skipped and the sound plays.
        if (now >= _last && now - _last < 1f / maxPerSecond) return false;
        _last = now;
        _has = false;
        return true;
    }
}
