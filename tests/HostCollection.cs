using Xunit;

namespace SpellBrigadeHourglassMage.Tests;

/// <summary>The plug-in and the stand-in host keep static state (config entries, the log, the game
/// folder, the engine's objects): every test that touches it runs in this collection, one at a time.</summary>
[CollectionDefinition("Host", DisableParallelization = true)]
public class HostCollection
{
}
