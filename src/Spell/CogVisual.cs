using SpellBrigadeHourglassMage.Game;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// The cog itself, one look for the thrown bolt, the stuck wound and the self-test's lineup, in four layers
/// the self-test can show one at a time: the brass "body" (the mod's .hgm cog, or a code-built ring without
/// it), the "cue" (three glowing marks on its face, so its turning reads), the "core" (the element's field in
/// its hole, <see cref="Field"/>) and the "swirl" (the Sawblade's rim swirl around its teeth).
/// <para>
/// Built at radius 1 in the parent's xy plane with its thickness along z; the parent lays it flat (its -z up)
/// and scales it. Every layer turns on <see cref="Spin"/>. The field, swirl and cue materials are the cog's
/// own, since their brightness follows its own fill; <see cref="Destroy"/> frees them.
/// </para>
/// </summary>
internal sealed class CogVisual
{
    /// <summary>Shared by every cog and never destroyed: the shapes don't change.</summary>
    static Mesh _codeBody, _disc, _mark, _swirlMesh;
    static Material _bodyMat;

    readonly GameObject _root, _body, _cue, _core, _swirl;
    readonly Material _field, _overlay, _cueMat, _swirlMat;
    readonly bool _fromFile;
    /// <summary>Offsets the cue's flicker, so cogs side by side don't flicker in step.</summary>
    readonly float _phase;
    ElementType _element;
    ElementColors _look;
    float _swirlBoost = 1f;

    public Transform Root => _root != null ? _root.transform : null;
    public Transform Spin { get; }

    /// <summary>Half the cog's thickness per unit of radius.</summary>
    public float HalfDepth { get; }

    public CogVisual(Transform parent, string name)
    {
        _root = new GameObject(name);
        _root.transform.SetParent(parent, false);
        Spin = new GameObject("Spin").transform;
        Spin.SetParent(_root.transform, false);

        var mesh = FrameMeshes.Get(FrameMeshes.CogName);
        _fromFile = mesh != null;
        // The file's mesh is scaled to radius 1, so its depth is already per unit of radius; the ring is 0.12 thick.
        HalfDepth = mesh != null ? mesh.bounds.size.z / 2f : 0.06f;
        mesh ??= _codeBody ??= MeshBuild.Painted("HourglassMage_CogBody", Solids.Tube(1f, FrameMeshes.CogHole, 0.12f, 48), FrameMeshes.CogHole, 1f, 0.06f);
        if (_bodyMat == null) _bodyMat = FrameMeshes.Material(FrameMeshes.CogName);
        _body = MeshBuild.Part(Spin, "Body", mesh, _bodyMat, Vector3.zero).gameObject;

        // The field fills the hole (0.72) at the middle of the cog, seen from either side.
        _core = Group("Core");
        _disc ??= Flat("HourglassMage_CogField", Shapes.Arc(0f, 0.7f, 1f, 48), 0.5f / 0.7f);
        _field = Field.Create("CogField", 3000);
        MeshBuild.Part(_core.transform, "Field", _disc, _field, Vector3.zero);
        _overlay = Field.Overlay("CogFieldSwirl", 3001);
        if (_overlay != null) MeshBuild.Part(_core.transform, "Overlay", _disc, _overlay, new Vector3(0f, 0f, -0.002f));

        // Three marks, a tenth of a turn each, just in front of the face between the hole and the teeth.
        _cue = Group("Cue");
        _mark ??= Flat("HourglassMage_CogCue", Shapes.Arc(0.7f, 0.88f, 0.1f, 60), 0.5f);
        _cueMat = SpellMaterials.Glow("CogCue", Color.white, Color.white, 3002);
        for (int i = 0; i < 3; i++)
            MeshBuild.Part(_cue.transform, "Mark" + i, _mark, _cueMat, new Vector3(0f, 0f, -HalfDepth - 0.004f)).localRotation = Quaternion.Euler(0f, 0f, i * 120f);

        if (_swirlMesh == null)
        {
            _swirlMesh = MeshBuild.New("HourglassMage_CogSwirl");
            MeshBuild.Swirl(_swirlMesh, Solids.Swirl(1.08f, 1.4f, 1f, 0f, 64));
        }
        _swirlMat = SpellMaterials.Energy("CogSwirl", SpellMaterials.RimSwirlName, 3003, out _);
        _swirl = MeshBuild.Part(Spin, "Swirl", _swirlMesh, _swirlMat, Vector3.zero).gameObject;
        _phase = (_root.GetInstanceID() & 63) * 0.1f;
    }

    /// <summary>The colours are painted on the next <see cref="Tick"/>.</summary>
    public void SetElement(ElementType element, ElementColors look)
    {
        _element = element;
        _look = look;
    }

    /// <summary>
    /// Per frame: turns the cog to <paramref name="angleDeg"/> (counter-clockwise +) and paints its layers,
    /// brighter the fuller it is (<see cref="WoundMath.Emission"/>) and dimmed by <paramref name="intensity"/>
    /// (0 hides it).
    /// </summary>
    public void Tick(float fill, float now, float angleDeg, float intensity)
    {
        if (_root == null) return;
        Spin.localRotation = Quaternion.Euler(0f, 0f, angleDeg);
        bool on = intensity > 0f;
        if (_root.activeSelf != on) _root.SetActive(on);
        if (_look == null || !on) return;
        float bright = WoundMath.Emission(fill);
        Field.SetSwirl(_field, _look.Core1, _look.Core2, bright, intensity);
        Field.SetSwirl(_overlay, _look.Swirl1, _look.Swirl2, bright, Field.OverlayFade * intensity);
        SpellMaterials.SetEnergy(_swirlMat, ElementColorsGame.ToColor(_look.Swirl1), ElementColorsGame.ToColor(_look.Swirl2), bright * _swirlBoost, intensity);
        // The cue glows in the element's rendered tip colour and flickers like the game's rims (CogRim).
        float noise = 0.5f + 0.25f * Mathf.Sin((now + _phase) * CogRim.FlickerHz * 2f * Mathf.PI);
        var (tip, warm) = CogRim.Tint(CogRim.RenderedTip((int)_element) ?? _look.Spark);
        float glow = (warm ? CogRim.WarmGlow : CogRim.CoolGlow) * CogRim.Flicker(noise, CogRim.RimFlicker) * bright;
        SpellMaterials.SetGlow(_cueMat, ElementColorsGame.ToColor(tip, CogRim.Strength(fill, noise)), ElementColorsGame.ToColor(tip.Scale(glow)), intensity);
    }

    /// <summary>One layer alone ("body", "cue", "core", "swirl"), none ("none") or all (null).</summary>
    public void ShowOnly(string? layer)
    {
        Show(_body, "body", layer);
        Show(_cue, "cue", layer);
        Show(_core, "core", layer);
        Show(_swirl, "swirl", layer);
    }

    /// <summary>The self-test brightens the swirl while it measures its turn, then sets it back to 1.</summary>
    public void DebugSwirlBoost(float factor) => _swirlBoost = factor;

    public string Describe() =>
        $"{(_fromFile ? FrameMeshes.CogName + ".hgm" : "code-built ring")}, field '{NameOf(_field)}'{(_overlay != null ? " with the swirl" : "")}, " +
        $"rim swirl '{NameOf(_swirlMat)}', cue '{NameOf(_cueMat)}', colours {_look?.Name ?? "none yet"}";

    /// <summary>Frees the cog's own materials and its objects; the shared meshes and body material stay.</summary>
    public void Destroy()
    {
        foreach (var m in new[] { _field, _overlay, _cueMat, _swirlMat })
            if (m != null) UnityEngine.Object.Destroy(m);
        if (_root != null) UnityEngine.Object.Destroy(_root);
    }

    GameObject Group(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Spin, false);
        return go;
    }

    static Mesh Flat(string name, (float[] points, int[] tris) shape, float uvScale)
    {
        var m = MeshBuild.New(name);
        MeshBuild.Fill(m, shape, uvScale);
        return m;
    }

    static void Show(GameObject go, string name, string? only)
    {
        if (go != null) go.SetActive(only == null || only == name);
    }

    static string NameOf(Material m) => m != null ? m.name : "none";
}
