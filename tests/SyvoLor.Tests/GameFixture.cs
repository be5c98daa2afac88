using SyvoLor.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyvoLor.Tests
{
    /// <summary>
    /// The plug-in loads once per process, as under BepInEx; each test starts from the host's reset.
    /// </summary>
    public sealed class GameFixture
    {
        private static GameHost host;

        public GameHost Host
        {
            get
            {
                if (host == null) host = GameHost.Boot();
                else host.Reset();
                return host;
            }
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
