// Stand-in for the engine's immediate-mode GUI (UnityEngine.GUI), its UI objects (RectTransform,
// UnityEngine.UI.Image, TMPro text) and for the packages' string tables (UnityEngine.Localization).
// Labels drawn in OnGUI are kept for the host's controls to read.
using System;
using System.Collections.Generic;
using System.Linq;
using StandInHost;

namespace UnityEngine
{
    public static partial class GUI
    {
        public static void Label(Rect position, string text) => Host.Drawn(position, text);
    }

    /// <summary>A UI object's transform: a rectangle placed by its anchors on its parent's rectangle.</summary>
    public partial class RectTransform : Transform
    {
        public RectTransform(IntPtr pointer) : base(pointer) { }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);

        /// <summary>The rectangle in its own space: the anchors' span of the parent's size plus sizeDelta,
        /// placed around the pivot. A root takes the screen as its parent.</summary>
        public Rect rect
        {
            get
            {
                var parentRect = parent as RectTransform;
                Vector2 ps = parentRect != null ? parentRect.rect.size : new Vector2(Screen.width, Screen.height);
                float w = ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        /// <summary>Gives <paramref name="go"/> a RectTransform in place of its Transform (parent, children
        /// and local pose kept), as the engine does for UI objects.</summary>
        internal static RectTransform On(GameObject go)
        {
            if (go.transform is RectTransform done) return done;
            var old = go.transform;
            var rt = new RectTransform(IntPtr.Zero) { Owner = go, Parent = old.Parent, Children = old.Children };
            rt.localPosition = old.localPosition;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            if (old.Parent != null) old.Parent.Children[old.Parent.Children.IndexOf(old)] = rt;
            foreach (var c in rt.Children) c.Parent = rt;
            go.Components[0] = rt;
            old.Owner = null;
            old.Destroyed = true;
            Live.Remove(old);
            return rt;
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        public Graphic(IntPtr pointer) : base(pointer) { }
        public Color color { get; set; } = Color.white;
    }

    public partial class MaskableGraphic : Graphic
    {
        public MaskableGraphic(IntPtr pointer) : base(pointer) { }
    }

    public partial class Image : MaskableGraphic
    {
        private float _fill = 1f;

        public Image(IntPtr pointer) : base(pointer) { }

        public Sprite sprite { get; set; }
        public float fillAmount { get => _fill; set => _fill = Mathf.Clamp01(value); }
    }
}

namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public TMP_Text(IntPtr pointer) : base(pointer) { }
        public string text { get; set; } = "";
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }
    }
}

namespace StandInHost
{
    public static partial class Host
    {
        private static readonly List<(int frame, UnityEngine.Rect at, string text)> Labels = new();

        internal static void Drawn(UnityEngine.Rect at, string text)
        {
            int frame = UnityEngine.Time.frameCount;
            Labels.RemoveAll(l => l.frame != frame);
            Labels.Add((frame, at, text));
        }

        /// <summary>The labels the scripts drew with GUI.Label in the last frame's OnGUI.</summary>
        public static IReadOnlyList<(UnityEngine.Rect at, string text)> GuiLabels =>
            Labels.Where(l => l.frame == UnityEngine.Time.frameCount).Select(l => (l.at, l.text)).ToList();
    }
}

namespace UnityEngine.Localization
{
    public partial struct LocaleIdentifier
    {
        public string Code { get; }
        public LocaleIdentifier(string code) { Code = code; }
        public override string ToString() => Code;
    }

    public partial class Locale : Il2CppSystem.Object
    {
        public LocaleIdentifier Identifier { get; private set; }
        public static Locale CreateLocale(string code) => new() { Identifier = new LocaleIdentifier(code) };
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public partial struct AsyncOperationHandle
    {
        private readonly int _frame;
        internal AsyncOperationHandle(int frame) { _frame = frame; }

        /// <summary>Done once a frame has run after the operation began.</summary>
        public bool IsDone => Time.frameCount > _frame;
    }
}

namespace UnityEngine.Localization.Settings
{
    using UnityEngine.Localization.Tables;
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static partial class LocalizationSettings
    {
        private static Locale _selected = Locale.CreateLocale("en");

        /// <summary>Localization starts with the game: ready from its first frame on.</summary>
        public static AsyncOperationHandle InitializationOperation => new(0);

        public static LocalizedStringDatabase StringDatabase { get; } = new();

        /// <summary>Changing the locale hands out the new locale's tables from then on.</summary>
        public static Locale SelectedLocale
        {
            get => _selected;
            set => _selected = value;
        }
    }

    public partial class LocalizedStringDatabase : Il2CppSystem.Object
    {
        private readonly HashSet<string> _collections = new();
        private readonly Dictionary<(string, string), StringTable> _tables = new();

        /// <summary>A table collection of the game; the game stand-in declares its own.</summary>
        internal void AddCollection(string tableReference) => _collections.Add(tableReference);

        /// <summary>The collection's table for the locale (the selected one when null); null for an
        /// unknown collection.</summary>
        public StringTable GetTable(string tableReference, Locale locale = null)
        {
            if (!_collections.Contains(tableReference)) return null;
            locale ??= LocalizationSettings.SelectedLocale;
            var key = (tableReference, locale.Identifier.Code);
            if (!_tables.TryGetValue(key, out var t))
                _tables[key] = t = new StringTable { LocaleIdentifier = locale.Identifier };
            return t;
        }
    }
}

namespace UnityEngine.Localization.Tables
{
    public partial class StringTableEntry : Il2CppSystem.Object
    {
        public string Key { get; internal set; }
        public string Value { get; set; }
    }

    public partial class StringTable : Il2CppSystem.Object
    {
        private readonly Dictionary<string, StringTableEntry> _entries = new();

        public LocaleIdentifier LocaleIdentifier { get; internal set; }

        public StringTableEntry GetEntry(string key) => _entries.TryGetValue(key, out var e) ? e : null;

        public StringTableEntry AddEntry(string key, string localized)
        {
            var e = new StringTableEntry { Key = key, Value = localized };
            _entries[key] = e;
            return e;
        }
    }
}
