using System;
using System.Collections.Generic;
using FMODUnity;
using Il2CppInterop.Runtime;
using SpellBrigadeHourglassMage.Core;
using static SpellBrigadeHourglassMage.Core.Skins;
using SpellBrigadeHourglassMage.Spell;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
///     Plays the skin's own animations from its binary clip file. Runs in LateUpdate, after
///     the Animator's own pose, and writes only the bones the clips track, so the Animator
///     still drives their parents. Also drives the head spring, the flame, the cuckoo bird
///     and the clock hands.
/// </summary>
public class HourglassAnimator : MonoBehaviour
{
    private static readonly int IsMovingHash = Animator.StringToHash("IsMoving");
    private static readonly int SpeedHash = Animator.StringToHash("SpeedMultiplier");
    private static readonly Color FlameOuterTint = Color.white;
    private static readonly Color FlameInnerTint = new(1f, 0.93f, 0.75f, 1f);
    private static readonly Color FlareGold = new(1f, 0.82f, 0.42f, 1f);

    private Animator _animator;
    private Transform[] _bones;
    private HgaFile _anim;
    private HgaClip _idle, _run;
    private HgaClip _select, _shot;
    private BonePose[] _pose, _scratch;
    private float _collarFraction;
    private const float MaxSeatedTilt = 4f;
    private Transform _model;
    private Transform _hourHand, _minuteHand;
    private Transform _flame;
    private bool _cardsGlow;
    private float _nextGlowTry;
    private Light _flameLight;
    private Transform _bird, _levelUp;
    private MeshRenderer _birdRenderer;
    private Vector3 _birdHidden, _birdOut;

    /// <summary>How much bigger the bird grows when fully out.</summary>
    public const float BirdOutGrow = 0.3f;

    private bool _levelUpShown, _levelUpSearched;

    public const float LightIntensity = 0.7f;
    public const float LightFlare = 1.2f;
    public const float LightRange = 1.2f;

    private bool _broken;

    public const bool FlipEnabled = true;

    private HgaClip _flip;

    private readonly ClipMixer _mixer = new();

    /// <summary>Idle phase, in seconds, at which the menu bird peeks out.</summary>
    public const float MenuPeekAt = 2.8f;

    public const float MenuPeekCall = 0.8f;
    public const float SelectBlend = 0.3f;

    /// <summary>Delay, in seconds, from the Select play to the cuckoo's pop.</summary>
    public const float CuckooSelectPopAt = 0.1f;

    /// <summary>How long the cuckoo stays out on a call.</summary>
    public const float CuckooSelectCall = 1.2f;

    private readonly HeadSpring _spring = new();

    private int _head = -1, _neck = -1;

    /// <summary>The clock face's normal, from the skin's own layout; the hands turn about it.</summary>
    private Vector3 _faceNormal = Vector3.forward;

    private readonly ClockHandsMotion _hands = new();

    /// <summary>The flame's cards with their meshes, and whether each is the outer one.</summary>
    private readonly List<(MeshRenderer Renderer, MeshFilter Filter, bool Outer)> _cards = [];

    private readonly List<Material> _cardMats = [];

    private string _skinKey = "?";

    private readonly FlameMotion _flameMotion = new();

    private int _flameFrame = -1;
    private Vector3 _birdScale = Vector3.one;

    private readonly CuckooMotion _cuckoo = new();

    private float _lastIdlePhase = -1f;

    /// <summary>-1 = not popping; otherwise counts down to the Select pop.</summary>
    private float _birdPopIn = -1f;

    private readonly MotionTracker _motion = new();

    private bool _hasMoving, _hasSpeed, _menu;

    /// <inheritdoc />
    public HourglassAnimator(IntPtr ptr) : base(ptr)
    {
    }

    /// <summary>Plays the flip clip once over the current pose.</summary>
    public void PlayFlip()
    {
        if (!Init() || _flip == null) return;
        _shot = _flip;
        _mixer.PlayFlip();
    }

    /// <summary>Holds the flip clip for the given time.</summary>
    public void HoldFlip(float seconds)
    {
        if (!Init() || _flip == null) return;
        _shot = _flip;
        _mixer.HoldFlip(seconds);
    }

    /// <summary>
    ///     A rewind: the clock hands run back, the flame flares and the cuckoo pops out.
    /// </summary>
    public void PlayRewind(float hold)
    {
        if (!Init()) return;
        if (_minuteHand != null) _hands.Rewind(hold);
        if (_flame != null) _flameMotion.Flare(hold);
        if (_bird != null) _cuckoo.Pop(CuckooSelectCall);
    }

    /// <summary>
    ///     The menu's Select choreography: the flip pose, a flare of the flame, and either the
    ///     cuckoo popping out or the clock hands moving.
    /// </summary>
    public void PlaySelect()
    {
        if (!Init() || _select == null) return;
        _shot = _select;
        DebugCapture.SkinShown(_skinKey, _menu, "select");
        _mixer.PlayFlip();
        // A 1.5 s Select clip flares the flame for 0.9 s.
        if (_flame != null) _flameMotion.Flare(_select.Length * 0.6f);
        // a new start cancels a pop still counting down
        if (_bird != null) _birdPopIn = CuckooSelectPopAt;
        // The clock hands move only on a skin without a bird.
        if (_minuteHand != null && _bird == null) _hands.Show(_select.Length);
    }

    private bool Init()
    {
        // A non-null _bones means init succeeded; it is set only after every bone is found.
        if (_bones != null) return true;
        if (_broken) return false;
        try
        {
            _animator = GetComponent<Animator>();
            var m = FindDeep(transform, "HourglassModel");
            if (_animator == null || m == null)
            {
                _broken = true;
                ModLog.WarnOnce("anim-init", $"HourglassAnimator on '{name}': no Animator or no HourglassModel; not animating.");
                return false;
            }

            var skin = OwnRig.Load(OwnRig.SkinOf(m));
            _skinKey = skin?.Info.Key ?? "?";
            _anim = skin?.Hga;
            // No clip file for this skin: this component never animates, and nothing is logged.
            if (_anim == null) { _broken = true; return false; }
            _hourHand = FindDeep(m, "HandHour");
            _minuteHand = FindDeep(m, "HandMinute");
            // Non-null here, since _anim came from it.
            var layout = skin!.Layout;
            if (layout != null)
                _faceNormal = new Vector3(layout.Normal[0], layout.Normal[1], layout.Normal[2]);
            _flame = FindDeep(m, "Flame");
            if (_flame != null)
            {
                // Only children with both a renderer and a mesh filter become cards; the one named
                // "FlameOuter" takes the outer material.
                for (var k = 0; k < _flame.childCount; k++)
                {
                    var card = _flame.GetChild(k);
                    var r = card.GetComponent<MeshRenderer>();
                    var mf = card.GetComponent<MeshFilter>();
                    if (r != null && mf != null)
                        _cards.Add((r, mf, card.name == "FlameOuter"));
                }

                _flameLight = FindDeep(_flame, "FlameLight")?.GetComponent<Light>();
                MakeFlameMaterials();
                var embers = FindDeep(_flame, "Embers")?.GetComponent<ParticleSystem>();
                if (embers != null) embers.Play();
            }

            _bird = FindDeep(m, "CuckooBird");
            if (_bird != null)
            {
                var layoutBird = skin!.BirdAt;
                // Without the skin's bird layout the renderer, hidden and out positions keep their
                // defaults.
                if (layoutBird != null)
                {
                    _birdRenderer = _bird.GetComponent<MeshRenderer>();
                    _birdHidden = new Vector3(layoutBird.Hidden[0], layoutBird.Hidden[1], layoutBird.Hidden[2]);
                    _birdOut = new Vector3(layoutBird.Out[0], layoutBird.Out[1], layoutBird.Out[2]);
                    _birdScale = _bird.localScale;
                }
            }

            // Every bone the clips track must exist under the model; one missing stops this
            // component for good.
            var bones = new Transform[_anim.BoneCount];
            for (var i = 0; i < bones.Length; i++)
            {
                bones[i] = FindDeep(m, _anim.Bones[i].Name);
                if (bones[i] == null)
                {
                    _broken = true;
                    ModLog.WarnOnce("anim-bone", $"HourglassAnimator: bone {_anim.Bones[i].Name} missing; not animating.");
                    return false;
                }
            }

            _anim.Clips.TryGetValue("Idle", out _idle);
            _anim.Clips.TryGetValue("Run", out _run);
            _anim.Clips.TryGetValue("Flip", out _flip);
            // Menu when this object or any ancestor carries a MenuSkinVisual.
            var menu = IsMenuModel(transform);
            _menu = menu;
            if (menu) _mixer.FlipBlend = SelectBlend;
            // MenuIdle replaces Idle only on the menu model, and only when the file has it.
            if (menu && _anim.Clips.TryGetValue("MenuIdle", out var menuIdle)) _idle = menuIdle;
            if (menu)
                _anim.Clips.TryGetValue("Select", out _select);

            // _pose gathers the mixed pose; _scratch holds each clip blended over it.
            _pose = new BonePose[bones.Length];
            _scratch = new BonePose[bones.Length];
            // Read once, so GetBool and GetFloat are only called for parameters the controller
            // has.
            foreach (var p in _animator.parameters)
            {
                if (p.nameHash == IsMovingHash) _hasMoving = true;
                if (p.nameHash == SpeedHash) _hasSpeed = true;
            }

            _bones = bones;
            _model = m;
            _head = _anim.IndexOf("Head");
            _neck = _anim.IndexOf("Neck");
            if (_head >= 0 && _neck >= 0)
            {
                // Zero puts the tilt pivot at the neck itself.
                _collarFraction = 0f;
            }

            DebugCapture.SkinShown(skin!.Info.Key, _menu, "shown");
            var okKey = _menu ? "anim-ok-menu" : "anim-ok";
            ModLog.InfoOnce(okKey, $"HourglassAnimator running ({bones.Length} bones, IsMoving {_hasMoving}, SpeedMultiplier {_hasSpeed}, idle clip {_idle?.Name}{(_menu ? ", menu model" : "")}).");
            return true;
        }
        catch (Exception e)
        {
            _broken = true;
            ModLog.Error($"HourglassAnimator init failed: {e}");
            return false;
        }
    }

    private void ApplyHeadSpring(float dt)
    {
        // The negated test also rejects a NaN dt.
        if (_head < 0 || _neck < 0 || _model == null || !(dt > 0f)) return;
        if (!ModConfig.HeadSpring.Value)
        {
            // Clearing the history keeps re-enabling from reading the gap as a sudden
            // acceleration.
            _motion.Clear();
            return;
        }

        var p = _model.position;
        // With no acceleration to use, the spring is reset rather than left holding an old tilt.
        if (!_motion.Update(p.x, p.z, dt))
        {
            _spring.Reset();
            return;
        }

        var acceleration = new Vector3(_motion.AccelX, 0f, _motion.AccelZ);

        var f = _model.forward;
        f.y = 0f;
        // A forward almost straight up or down gives no usable horizontal heading; the frame is
        // skipped.
        if (f.sqrMagnitude < 0.0001f) return;

        f.Normalize();
        // Facing +Z, f = (0,0,1) gives r = (1,0,0).
        var r = new Vector3(f.z, 0f, -f.x); // +X to the figure's own right
        _spring.Stiffness = ModConfig.HeadStiffness.Value;
        _spring.Damping = ModConfig.HeadDamping.Value;
        _spring.Gain = ModConfig.HeadGain.Value;
        // A configured 10 degrees becomes 4; a negative one becomes 0.
        _spring.MaxTilt = Math.Clamp(ModConfig.HeadMaxTilt.Value, 0f, MaxSeatedTilt);
        _spring.Step(dt, Vector3.Dot(acceleration, f), Vector3.Dot(acceleration, r));
        // Tilts under 0.01 degrees leave the sampled head pose untouched.
        if (Math.Abs(_spring.TiltForward) < 0.01f && Math.Abs(_spring.TiltRight) < 0.01f) return;

        var head = _bones[_head];
        var pivot = Vector3.Lerp(_bones[_neck].position, head.position, _collarFraction);
        var q = Quaternion.AngleAxis(_spring.TiltForward, r) * Quaternion.AngleAxis(-_spring.TiltRight, f);
        // Moves the head around the pivot, then turns it by the same world rotation, so it swings
        // rather than spinning in place.
        head.position = pivot + q * (head.position - pivot);
        head.rotation = q * head.rotation;
    }

    private static bool IsMenuModel(Transform t)
    {
        var menuType = Il2CppType.Of<MenuSkinVisual>();
        while (t != null)
        {
            if (t.GetComponent(menuType) != null) return true;
            t = t.parent;
        }

        return false;
    }

    /// <summary>
    /// Depth-first, the root itself first; the first match in child order wins.
    /// </summary>
    private static Transform FindDeep(Transform root, string n)
    {
        if (root.name == n) return root;
        for (var i = 0; i < root.childCount; i++)
        {
            var found = FindDeep(root.GetChild(i), n);
            if (found != null) return found;
        }

        return null;
    }

    /// <summary>
    ///     Gives the flame's cards their own glowing materials, replacing any made before. If a
    ///     material cannot be made yet, it is tried again a few seconds later.
    /// </summary>
    private void MakeFlameMaterials()
    {
        // Set before trying, so a failed attempt waits three real seconds before the next.
        _nextGlowTry = Time.realtimeSinceStartup + 3f;
        var texture = TextureFiles.Texture(CandleClock.FlameTexture, false, TextureWrapMode.Clamp);
        // Earlier materials are destroyed so repeat calls do not pile them up.
        foreach (var old in _cardMats)
        {
            if (old != null) Destroy(old);
        }

        _cardMats.Clear();
        var outer = Fx.GlowCardMaterial("HourglassMage_FlameOuter", texture, FlameOuterTint, 3100);
        var inner = Fx.GlowCardMaterial("HourglassMage_FlameInner", texture, FlameInnerTint, 3101);
        // _cardsGlow stays false, so UpdateFlame tries again after the wait.
        if (outer == null || inner == null) return;
        _cardMats.Add(outer);
        _cardMats.Add(inner);
        foreach (var card in _cards)
            card.Renderer.sharedMaterial = card.Outer ? outer : inner;
        // Forces the next UpdateFlame to hand the cards their meshes.
        _flameFrame = -1;
        _cardsGlow = true;
    }

    /// <summary>
    ///     The flame's flicker, sway and flare: scale, rotation, light, the cards' mesh frames
    ///     and their tint toward gold while flaring.
    /// </summary>
    private void UpdateFlame(float dt)
    {
        if (!_cardsGlow && Time.realtimeSinceStartup > _nextGlowTry) MakeFlameMaterials();
        _flameMotion.Update(dt);
        // X and Z share ScaleX, so the flame widens evenly.
        _flame.localScale = new Vector3(_flameMotion.ScaleX, _flameMotion.ScaleY, _flameMotion.ScaleX);
        _flame.localRotation = Quaternion.Euler(_flameMotion.SwayX, 0f, _flameMotion.SwayZ);
        var flare = _flameMotion.FlareAmount;
        if (_flameLight != null)
        {
            // Flare 0 with ScaleY 1 gives 0.7; flare 1 gives 1.2; ScaleY 0.8 multiplies by 0.97.
            _flameLight.intensity = Mathf.Lerp(LightIntensity, LightFlare, flare) * (0.85f + 0.15f * _flameMotion.ScaleY);
            _flameLight.range = LightRange * _flame.lossyScale.y;
        }

        var frame = _flameMotion.Frame(0);
        // Meshes are swapped only when the outer card's frame changes.
        if (frame != _flameFrame)
        {
            _flameFrame = frame;
            var outerMesh = OwnRig.FlameFrameMesh(frame);
            var innerMesh = OwnRig.FlameFrameMesh(_flameMotion.Frame(3));
            foreach (var card in _cards)
                card.Filter.sharedMesh = card.Outer ? outerMesh : innerMesh;
        }

        // Index 0 is the outer material and 1 the inner, in the order they were added.
        if (_cardMats.Count < 2) return;
        Fx.SetColor(_cardMats[0], Fx.Clamp(Color.Lerp(FlameOuterTint, FlareGold, flare)));
        Fx.SetColor(_cardMats[1], Fx.Clamp(Color.Lerp(FlameInnerTint, FlareGold, flare)));
    }

    /// <summary>
    ///     In play the cuckoo calls whenever the player's Levelup banner shows; in the menu it
    ///     peeks out once per idle loop. Then it moves the bird.
    /// </summary>
    private void UpdateBird(float dt)
    {
        if (!_menu)
        {
            if (!_levelUpSearched)
            {
                _levelUpSearched = true;
                // Searched once under the root; a miss is not searched again.
                _levelUp = FindDeep(transform.root, "Levelup");
                if (_levelUp == null)
                    ModLog.WarnOnce("cuckoo-levelup", "Cuckoo: no Levelup banner under the player; the bird only calls on Last Grain.");
            }

            var levelUpShown = _levelUp != null && _levelUp.gameObject.activeInHierarchy;
            // Pops only on the frame the banner turns on, not for as long as it shows.
            if (levelUpShown && !_levelUpShown) _cuckoo.Pop(CuckooSelectCall);
            _levelUpShown = levelUpShown;
        }
        else if (_idle != null && _idle.Length > 3.8f)
        {
            // Menu peeks need an idle loop longer than 3.8 seconds.
            var phase = _mixer.IdleTime % _idle.Length;
            // Pops when the phase crosses 2.8 s, such as 2.7 to 2.85; a loop wrap drops the phase
            // back below it, and the starting -1 blocks a pop on the first frame.
            if (_lastIdlePhase >= 0f && _lastIdlePhase < MenuPeekAt && phase >= MenuPeekAt && !_cuckoo.Visible)
                _cuckoo.Pop(MenuPeekCall);
            _lastIdlePhase = phase;
        }

        if (_birdPopIn >= 0f)
        {
            _birdPopIn -= dt;
            // Counting past zero pops once and leaves the value negative, which stops the
            // countdown.
            if (_birdPopIn < 0f) _cuckoo.Pop(CuckooSelectCall);
        }

        _cuckoo.Update(dt);
        if (_birdRenderer != null) _birdRenderer.enabled = _cuckoo.Visible;
        _bird.localPosition = _birdHidden + _birdOut * _cuckoo.Out;
        // Fully out, the bird is 1.3 times its original size.
        _bird.localScale = _birdScale * (1f + BirdOutGrow * _cuckoo.Out);
        _bird.localRotation = Quaternion.Euler(_cuckoo.Bob, 0f, 0f);
    }

    public void LateUpdate()
    {
        // Init is retried every frame until it succeeds or marks the component broken.
        if (!Init() || _idle == null || _animator == null) return;
        try
        {
            var anim = _anim!;
            var running = _hasMoving && _animator.GetBool(IsMovingHash);
            var speed = _hasSpeed ? _animator.GetFloat(SpeedHash) : 1f;
            // In play the clips follow the Animator's speed.
            var dt = Time.deltaTime * _animator.speed;
            if (_menu) dt = Time.deltaTime; // the menu hand idles at 1x
            // With no shot the length passed is 0.
            _mixer.Advance(dt, running && _run != null, speed, _shot?.Length ?? 0);

            // Keep the looping modes in phase with the Animator's own current clip, by
            // normalized phase scaled to our own clip's length.
            var animatorState = _animator.GetCurrentAnimatorStateInfo(0);
            var len = animatorState.length;
            var normalised = animatorState.normalizedTime;
            // Keeps only the fraction of the loop: a normalized time of 2.25 gives 0.25.
            var phase = normalised - MathF.Floor(normalised);
            // Run syncs only when the Animator's clip is within 0.08 s of ours; 0.25 of a 1.2 s
            // run clip sets RunTime to 0.3 s.
            if (_run != null && running && MathF.Abs(len - _run.Length) < 0.08f)
                _mixer.SyncRun(phase * _run.Length);
            else if (!_menu && !running && MathF.Abs(len - _idle.Length) < 0.1f)
                _mixer.SyncIdle(phase * _idle.Length);

            // Sample the idle pose into _pose, then mix the run and the flip over it.
            anim.Sample(_idle, _mixer.IdleTime, _pose);
            if (_run != null && _mixer.RunWeight > 0f)
            {
                anim.Sample(_run, _mixer.RunTime, _scratch);
                HgaFile.Blend(_pose, _scratch, _mixer.RunWeight);
            }

            // A negative FlipTime means no shot is playing.
            if (_shot != null && _mixer.FlipTime >= 0f)
            {
                anim.Sample(_shot, _mixer.FlipTime, _scratch);
                HgaFile.Blend(_pose, _scratch, _mixer.FlipWeight(_shot.Length));
            }

            var bones = _bones;
            // Written after the Animator's pose, so these bones follow the clips and the others
            // keep the Animator's values.
            for (var i = 0; i < bones.Length; i++)
            {
                var p = _pose[i];
                bones[i].localPosition = new Vector3(p.Pos.X, p.Pos.Y, p.Pos.Z);
                bones[i].localRotation = new Quaternion(p.Rot.X, p.Rot.Y, p.Rot.Z, p.Rot.W);
            }

            // The Head/Neck spring, after the whole pose. The menu model has no motion to sense.
            if (!_menu)
                ApplyHeadSpring(Time.deltaTime);
            if (_flame != null) UpdateFlame(Time.deltaTime);
            if (_bird != null) UpdateBird(Time.deltaTime);
            if (_minuteHand != null)
            {
                _hands.Update(Time.deltaTime);
                // One normal for both hands, so they turn in the same plane.
                _minuteHand.localRotation = Quaternion.AngleAxis(_hands.Minute, _faceNormal);
                if (_hourHand != null)
                    _hourHand.localRotation = Quaternion.AngleAxis(_hands.Hour, _faceNormal);
            }
        }
        catch (Exception e)
        {
            // The error is throttled per key, and the next frame runs again.
            ModLog.ErrorThrottled("hganim", e, Time.realtimeSinceStartup);
        }
    }
}
