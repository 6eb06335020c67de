using Xunit;

// The plugin keeps static state, so the classes that touch it run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SteamAD.Tests
{
    [CollectionDefinition("Plugin")]
    public class PluginCollection
    {
    }
}
