/*
 * Plays the host: lists the installed plug-ins as the loader would, sets up one scene through the
 * game's types, creates the plug-in as the engine does, then runs the creatures' AI for 10 s of
 * game time at 20 updates a second and prints what each creature did.
 *   --with-configsync  lists ConditionalConfigSync among the loaded plug-ins
 *   --dedicated        no player character: a dedicated server with one connected player
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ConditionalConfigSync;
using UnityEngine;

namespace AlertCreatures.Example
{
    internal static class Program
    {
        private const float UpdateStep = 0.05f;
        private const int Updates = 200;

        private static readonly List<BaseAI> Creatures = new List<BaseAI>();

        private static void Main(string[] args)
        {
            bool withConfigSync = args.Contains("--with-configsync");
            bool dedicated = args.Contains("--dedicated");

            if (withConfigSync)
            {
                Chainloader.PluginInfos["_shudnal.ConditionalConfigSync"] = new PluginInfo();
            }

            if (dedicated)
            {
                ZNet.instance = new ZNet { m_dedicated = true };
                ZNet.instance.m_peers.Add(new ZNetPeer { m_refPos = new Vector3(0f, 0f, 0f) });
            }
            else
            {
                new GameObject("Player").AddComponent<Player>();
            }

            Spawn<AnimalAI>("Deer(Clone)", -4f, 0f);
            Spawn<AnimalAI>("Hen(Clone)", 0f, -5f);
            Spawn<MonsterAI>("Greydwarf(Clone)", 15f, 0f);
            Spawn<MonsterAI>("Greydwarf(Clone)", 80f, 0f);
            Spawn<MonsterAI>("Boar(Clone)", 0f, 20f).m_fleeIfNotAlerted = true;
            Spawn<MonsterAI>("Wolf(Clone)", 8f, 0f).GetComponent<Character>().m_tamed = true;

            AlertCreaturesPlugin plugin = new GameObject("AlertCreatures").AddComponent<AlertCreaturesPlugin>();

            for (int update = 0; update < Updates; update++)
            {
                Time.time += UpdateStep;

                foreach (BaseAI ai in Creatures)
                {
                    ai.UpdateAI(UpdateStep);
                }
            }

            Console.WriteLine("Config file: " + plugin.Config.ConfigFilePath);
            Console.WriteLine("After " + Updates * UpdateStep + " s of game time:");

            foreach (BaseAI ai in Creatures)
            {
                string kind = ai.GetComponent<Character>().IsTamed() ? "tamed" : ai is AnimalAI ? "animal" : "monster";
                string line = string.Format("  {0,-10} {1,-8} {2,5:0} m  {3,3} target checks",
                    Utils.GetPrefabName(ai.gameObject), kind, Vector3.Distance(ai.transform.position, new Vector3(0f, 0f, 0f)),
                    ai.m_targetChecks);

                if (ai is MonsterAI monster)
                {
                    Character target = monster.GetTargetCreature();
                    line += ", target: " + (target == null ? "none" : Utils.GetPrefabName(target.gameObject));
                }

                Console.WriteLine(line);
            }

            if (withConfigSync)
            {
                foreach (ConfigSync sync in ConfigSync.Instances)
                {
                    Console.WriteLine("Config sync: " + sync.DisplayName + " " + sync.CurrentVersion + ", "
                        + sync.Entries.Count + " settings shared, lock entry " + sync.LockingEntry.Definition);
                }
            }
        }

        private static T Spawn<T>(string name, float x, float z) where T : BaseAI, new()
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.position = new Vector3(x, 0f, z);
            gameObject.AddComponent<Character>();
            T ai = gameObject.AddComponent<T>();
            Creatures.Add(ai);
            return ai;
        }
    }
}
