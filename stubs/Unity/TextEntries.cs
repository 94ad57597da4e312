// Stand-in for the Localization package's LocalizeStringEvent (a text bound to a string table entry by key)
// and TMPro's SetText: how the game's detail rows fill their texts.
using System;
using UnityEngine.Localization.Settings;

namespace UnityEngine.Localization.Components
{
    public partial class LocalizeStringEvent : MonoBehaviour
    {
        public LocalizeStringEvent(IntPtr pointer) : base(pointer) { }

        /// <summary>The table the entries are read from.</summary>
        internal string Table;
        internal string Entry { get; private set; }

        /// <summary>Binds the entry and writes its text (the key when the table lacks it) into the object's text.</summary>
        public void SetEntry(string entryName)
        {
            Entry = entryName;
            var text = GetComponent<TMPro.TMP_Text>();
            if (text != null) text.text = LocalizationSettings.StringDatabase.GetTable(Table)?.GetEntry(entryName)?.Value ?? entryName;
        }
    }
}

namespace TMPro
{
    public partial class TMP_Text
    {
        public void SetText(string sourceText) => text = sourceText ?? "";
    }
}
