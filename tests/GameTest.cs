/*
 * Base for the game tests. Each test gets a new host with both plug-ins loaded, starting with no
 * BepInEx folder so default config files are written, and with captured messages and log lines
 * cleared. Disposing the test disposes the host.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using ValheimHost;
using Xunit;

// Harmony patches and the game's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimMods.Tests
{
    /// <summary>Each test starts the stand-in game with both plug-ins loaded, as the host does.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly GameHost Host = new();

        protected GameTest()
        {
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            MessageHud.Shown.Clear();
            ManualLogSource.Written.Clear();
            Host.Start();
        }

        protected Player Player => Host.Player;

        protected void Do(params string[] commands)
        {
            foreach (string command in commands) Host.Execute(command);
        }

        /// <summary>
        /// Sums every stack of the prefab, whatever its quality.
        /// </summary>
        protected static int Count(Inventory inventory, string prefab) =>
            inventory.GetAllItems().Where(i => i.m_dropPrefab!.name == prefab).Sum(i => i.m_stack);

        protected int Carried(string prefab) => Count(Player.GetInventory(), prefab);

        protected int Stored(string chest, string prefab) => Count(Host.Chests[chest].GetInventory(), prefab);

        protected static bool Logged(string text) => ManualLogSource.Written.Any(line => line.Contains(text));

        public void Dispose() => Host.Dispose();
    }
}
