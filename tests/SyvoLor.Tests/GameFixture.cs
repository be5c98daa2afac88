using System;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using SynoRio;
using SyvoLor.Example;
using UnityEngine;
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

    /// <summary>A test of a job: the host, reset, and the steps most tests take.</summary>
    [Collection("game")]
    public abstract class GameTest
    {
        protected readonly GameHost host;

        protected GameTest(GameFixture fixture)
        {
            host = fixture.Host;
        }

        /// <summary>A level with the role saved in the config.</summary>
        protected void Play(string role)
        {
            SynoRioPlugin.Settings.SavedRole.Value = role;
            host.StartLevel();
        }

        protected void Set<T>(string section, string key, T value) =>
            ((ConfigEntry<T>)host.Plugin.Config[new ConfigDefinition(section, key)]).Value = value;

        protected static void SetLevel(string stat, int level) =>
            StatsManager.instance.dictionaryOfDictionaries[stat][GameHost.SteamID] = level;

        protected static bool Played(string clip) =>
            AudioSource.PlayLog.Any(played => played.clip != null && played.clip.name.EndsWith(clip));

        /// <summary>Hosting a room online instead of the offline one.</summary>
        protected static Photon.Realtime.Room GoOnline()
        {
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.JoinOrCreateRoom(Guid.NewGuid().ToString("N"));
            return PhotonNetwork.CurrentRoom;
        }
    }
}
