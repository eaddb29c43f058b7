/*
 * Plays the host for the tests. The plug-in patches once per process, so all tests share one
 * instance, started as the engine does from a config file written first, with the sync library
 * listed. Each test starts from an empty scene, and the settings go back to their loaded values
 * after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlertCreatures.Tests
{
    public abstract class Scene : IDisposable
    {
        internal const float Step = 0.05f;

        internal static readonly string ConfigPath = Path.Combine(Paths.ConfigPath, AlertCreaturesPlugin.Guid + ".cfg");

        private static readonly Dictionary<ConfigEntryBase, object> Loaded = new Dictionary<ConfigEntryBase, object>();

        static Scene()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigPath, "[Animals]\nPlayerRange = 30\n\n[Target Focus]\nSwitchMargin = 50\n");
            Chainloader.PluginInfos["_shudnal.ConditionalConfigSync"] = new PluginInfo();
            new GameObject("AlertCreatures").AddComponent<AlertCreaturesPlugin>();

            foreach (ConfigEntryBase entry in ConfigSync.Instances[0].Entries)
            {
                Loaded[entry] = entry.BoxedValue;
            }
        }

        protected Scene()
        {
            Character.GetAllCharacters().Clear();
            Player.GetAllPlayers().Clear();
            ZNet.instance = null;
            Time.time += 10f;
        }

        public void Dispose()
        {
            foreach (KeyValuePair<ConfigEntryBase, object> loaded in Loaded)
            {
                loaded.Key.BoxedValue = loaded.Value;
            }
        }

        internal static Player AddPlayer(float x)
        {
            GameObject gameObject = new GameObject("Player");
            gameObject.transform.position = new Vector3(x, 0f, 0f);
            return gameObject.AddComponent<Player>();
        }

        internal static T Spawn<T>(string name, float x, bool tamed = false) where T : BaseAI, new()
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.position = new Vector3(x, 0f, 0f);
            gameObject.AddComponent<Character>().m_tamed = tamed;
            return gameObject.AddComponent<T>();
        }

        // One game update: time moves on, then each creature's AI runs.
        internal static void Update(params BaseAI[] creatures)
        {
            Time.time += Step;

            foreach (BaseAI ai in creatures)
            {
                ai.UpdateAI(Step);
            }
        }

        internal static float Timer(BaseAI ai)
        {
            return Traverse.Create(ai).Field<float>("m_updateTargetTimer").Value;
        }

        internal static void SetTimer(BaseAI ai, float seconds)
        {
            Traverse.Create(ai).Field<float>("m_updateTargetTimer").Value = seconds;
        }

        /// <summary>
        /// A monster at x takes the one player 10 m away as its target; then a second player comes
        /// newDistance away on the other side, between is run, and the monster looks again. True when
        /// it still holds the first player.
        /// </summary>
        internal static bool KeepsOldTarget(string name, float x, float newDistance, Action<MonsterAI, Player, Player> between = null)
        {
            Player old = AddPlayer(x + 10f);
            MonsterAI monster = Spawn<MonsterAI>(name, x);
            Update(monster);
            Assert.Same(old, monster.GetTargetCreature());

            // Whatever is done in between, such as a hit, falls in the frame of the next look.
            Player picked = AddPlayer(x - newDistance);
            Time.time += Step;
            between?.Invoke(monster, old, picked);
            SetTimer(monster, 0f);
            monster.UpdateAI(Step);
            return monster.GetTargetCreature() == old;
        }
    }
}
