// Stand-in for the game's start menu: the start view (its Play solo action leads to the lobby) and the
// message offering to recover a run the game was closed in the middle of.
using System;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;

public class StartMenuViewModel : MonoBehaviour
{
    public Il2CppSystem.Action PlaySolo;

    public StartMenuViewModel(IntPtr pointer) : base(pointer) { }

    private void Awake() => PlaySolo = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(() => SceneManager.LoadScene(GameScenes.Lobby)));
}

public class RunProgressRecoveryModal : MonoBehaviour
{
    internal GameObject content;

    public RunProgressRecoveryModal(IntPtr pointer) : base(pointer) { }

    /// <summary>Declines the recovery: the message goes and the unfinished run is given up.</summary>
    public void Hide()
    {
        content.SetActive(false);
        var player = SingletonPersistent<LocalPlayer>.Instance;
        if (player == null || !player.RunInProgress) return;
        player.RunInProgress = false;
        player.Save();
    }
}

public static partial class GameScenes
{
    static partial void BuildMainMenu(Scene scene)
    {
        new GameObject("StartMenu").AddComponent<StartMenuViewModel>();
        var modal = new GameObject("RunProgressRecoveryModal");
        modal.SetActive(SingletonPersistent<LocalPlayer>.Instance?.RunInProgress == true);
        var recovery = modal.AddComponent<RunProgressRecoveryModal>();
        recovery.content = new GameObject("Message");
        recovery.content.transform.SetParent(modal.transform, false);
    }
}
