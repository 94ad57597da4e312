// The stand-in host's controls for the game (no counterpart in the real host): a player's clicks in the
// menus and the lobby, each landing on the control the game shows for it (false when there is none).
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace StandInHost
{
    public static partial class Host
    {
        /// <summary>The scene's active objects of type T.</summary>
        private static System.Collections.Generic.IEnumerable<T> Active<T>() where T : Object => Object.FindObjectsOfType(Il2CppType.Of<T>()).OfType<T>();

        private static T Shown<T>() where T : Behaviour => Active<T>().FirstOrDefault(b => b.isActiveAndEnabled);

        /// <summary>The game's own save file.</summary>
        public static string GameSaveFile => LocalPlayer.SavePath;

        /// <summary>The character whose music theme plays; null for the plain menu music.</summary>
        public static string MusicTheme => SingletonPersistent<MusicSystem>.Instance?.Theme;

        /// <summary>The start menu's Play solo.</summary>
        public static bool ClickPlaySolo()
        {
            var menu = Shown<StartMenuViewModel>();
            menu?.PlaySolo?.Invoke();
            return menu != null;
        }

        /// <summary>The lobby's character select: opens it and clicks the character's button.</summary>
        public static bool ClickCharacter(int characterId)
        {
            var panel = Shown<CharacterPanel>();
            if (panel == null) return false;
            panel.Open();
            var button = Active<CharacterButton>().FirstOrDefault(b => (int?)b.Character?.Id == characterId);
            button?.Click();
            return button != null;
        }

        /// <summary>The outfit panel: opens it, points at the skin's button and clicks it.</summary>
        public static bool ClickOutfit(int skinId)
        {
            var panel = Active<OutfitPanel>().FirstOrDefault();
            if (panel == null) return false;
            panel.Open();
            var button = panel.selector.GetOutfitButton((SkinId)skinId);
            if (button == null) return false;
            panel.OnHighlightStarted((SkinId)skinId);
            panel.selector.SelectOutfit((SkinId)skinId);
            return true;
        }

        /// <summary>The lobby's ready button (a second click takes the ready back).</summary>
        public static bool ClickReady()
        {
            var button = Shown<MainMenuReadyButton>();
            var manager = NetworkSingleton<MainMenuManager>.Instance;
            if (button == null || manager == null) return false;
            button.SetIsReady(!manager.IsLocalPlayerReady());
            return true;
        }
    }
}
