using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// Seam between the activation driver and whatever draws the grain.
/// </summary>
internal interface IGrainVisual
{
    /// <summary>False once the underlying Unity object has gone.</summary>
    bool Alive { get; }
    /// <summary>Shows the visual at <paramref name="pos"/> with the given <paramref name="radius"/>, timing and fade state.</summary>
    void Show(Vector3 pos, float radius, float elapsed, float remaining, float now);
    /// <summary>Hides the visual.</summary>
    void Hide();
    /// <summary>
    /// Ends the visual's life, unlike Hide. Once the underlying Unity object has gone, Alive reads
    /// false.
    /// </summary>
    void Destroy();
}
