using SpellBrigadeHourglassMage.Core;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// Everything the character needs from one skin's assets: the model mesh, the hands' mesh and
/// layout, the flame layout and the bird mesh and layout.
/// </summary>
internal sealed class SkinModel
{
    public SkinInfo Info = null!;
    /// <summary>
    /// Hga is the only reference field declared nullable; the others use null! and are expected to
    /// be filled before use.
    /// </summary>
    public HgaFile? Hga;
    public HgmMesh Hgm = null!;
    public Mesh Mesh = null!;
    public HgmMesh Hands = null!;
    public ClockHandsLayout Layout;
    public Mesh HourMesh = null!, MinuteMesh = null!;
    public FlameLayout Flame;
    public HgmMesh Bird = null!;
    public BirdLayout BirdAt;
    public Mesh BirdMesh = null!;
}
