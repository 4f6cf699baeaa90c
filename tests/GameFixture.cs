using System;
using System.IO;
using CyriBex.Host;
using Xunit;

namespace CyriBex.Equipment.Tests
{
    /// <summary>One game for the tests, started as the program starts it: plug-ins, game, local player, frames.</summary>
    public sealed class GameFixture : IDisposable
    {
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "cyribex-tests-" + Guid.NewGuid().ToString("N"));
        public Player Player { get; private set; }

        public GameFixture() { Start(); }

        public void Start()
        {
            GameStart.LoadPlugins(Dir);
            GameStart.StartGame();
            Player = GameStart.SpawnPlayer();
            GameStart.RunFrames(3);
        }

        /// <summary>Ends the game and starts it again in the same folder, as a second run of the program.</summary>
        public void Restart()
        {
            GameStart.Teardown();
            Start();
        }

        public void Dispose()
        {
            GameStart.Teardown();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("game", DisableParallelization = true)]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
