// Stand-in for the game's music (MusicSystem, kept across scenes): the menus' music, whose theme follows the
// character the lobby picked, by the character's name; a name the game has no theme for keeps the music as it is.
using System;
using System.Runtime.CompilerServices;
using FMOD.Studio;
using FMODUnity;
using Il2CppInterop.Runtime.Runtime;

public class MusicSystem : SingletonPersistent<MusicSystem>
{
    private static readonly IntPtr NativeMethodInfoPtr_SetCharacter = StandInMethodInfo.For(typeof(MusicSystem), nameof(SetCharacter));

    private EventInstance _music;
    /// <summary>The character whose theme plays; null for the plain menu music.</summary>
    internal string Theme;

    public MusicSystem(IntPtr pointer) : base(pointer) { }

    private void Start()
    {
        _music = RuntimeManager.CreateInstance("event:/Music/Lobby");
        _music.start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCharacter(string characterName)
    {
        foreach (var c in GameData.Vanilla)
            if (c.name == characterName) Theme = characterName;
    }
}
