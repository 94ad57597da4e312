// The start. It plays the loader's part and no more: the game folder (the first argument, else
// "Game" beside this program), the plug-in created with its log and its config file at
// <game>/BepInEx/config/<GUID>.cfg (BasePlugin opens both), Load() called, then the engine's frames
// run until the game quits or the frame limit (--frames N, default 36000: ten minutes at 60 fps), where
// the game is closed as a player closes it.
using SpellBrigadeHourglassMage;
using StandInHost;

string game = Path.Combine(AppContext.BaseDirectory, "Game");
int frames = 36000;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
    else game = args[i];
}

Host.PointAt(game);
new Plugin().Load();
int run = Host.RunFrames(frames);
bool quit = Host.HasQuit;
// At the frame limit the game is closed as a player closes it, so it still exits cleanly.
if (!quit) Host.Close();
Console.WriteLine(quit ? $"The game quit after {run} frames." : $"Closed at the frame limit after {run} frames.");
