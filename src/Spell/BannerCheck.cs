using System;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Checks that the banner's talking window closes about three seconds after the
/// last say, so it can be asserted rather than watched.
/// </summary>
public sealed class BannerCheck
{
    /// <summary>How long the command must hold talking.</summary>
    public const float Hold = 3f;
    /// <summary>
    /// Together with Hold, this passes a close between 2.4 and 3.6 seconds after the last say.
    /// </summary>
    public const float Slack = 0.6f;
    /// <summary>A command that never lands ends the run rather than stalling it.</summary>
    public const float GiveUp = 20f;

    /// <summary>When the last thing was said, to date the release.</summary>
    float _lastSay;
    /// <summary>
    /// -1 means not yet seen, so the times passed in must be non-negative.
    /// </summary>
    float _start = -1f;
    float _onAt = -1f;
    float _offAt = -1f;

    /// <summary>
    /// False before Start and after Done, so Observe ignores those calls.
    /// </summary>
    public bool Running => _start >= 0f && !Done;
    public bool Done { get; private set; }

    public bool SawOn => _onAt >= 0f;
    public bool SawOff => _offAt >= 0f;

    /// <summary>How long after the last say the bubble was observed to close.
    /// NaN until the closing sample.</summary>
    public float OffAfter => SawOff ? _offAt - _lastSay : float.NaN;

    /// <summary>Start watching.</summary>
    public void Start(float now)
    {
        // _lastSay is not reset here; every Observe overwrites it.
        _start = now; _onAt = _offAt = -1f; Done = false;
    }

    /// <param name="now">Seconds now.</param>
    /// <param name="on">Is the bubble currently up.</param>
    /// <param name="lastSay">When the last thing was said, to date the release.</param>
    public void Observe(float now, bool on, float lastSay)
    {
        if (!Running) return;
        // The latest lastSay dates the release, so a later say moves the target.
        _lastSay = lastSay;
        if (on && _onAt < 0) _onAt = now;
        // A close only counts after the bubble was seen up. A bubble that is down from the start
        // never ends the check.
        if (!on && _onAt >= 0 && _offAt < 0)
        {
            _offAt = now;
            Done = true;
        }
        // Giving up without a close leaves SawOff false, so the verdict is FAIL.
        if (now - _start > GiveUp) Done = true;
    }

    public string Verdict =>
        !Done ? "RUNNING"
        : SawOn && SawOff && System.Math.Abs(OffAfter - Hold) <= Slack ? "PASS"
        : "FAIL";
}
