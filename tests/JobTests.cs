/*
 * One test for each job the plug-in does, through the plug-in as the host joins it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ConditionalConfigSync;
using HarmonyLib;
using Xunit;

namespace AlertCreatures.Tests
{
    public class JobTests : Scene
    {
        [Fact]
        public void StartBindsEverySettingFromTheConfigFileThenPatches()
        {
            string[] lines = File.ReadAllLines(ConfigPath);

            Assert.Equal(new[] { "[General]", "[Animals]", "[Enemies]", "[Tamed]", "[Target Focus]" },
                lines.Where(line => line.StartsWith("[")));
            Assert.Equal(17, lines.Count(line => line.Contains(" = ") && !line.StartsWith("#")));
            Assert.Contains("## Seconds a creature won't switch away from an enemy that just hit it, however close someone else is.", lines);
            Assert.Equal(30f, AlertCreaturesPlugin.Animals.PlayerRange.Value);
            Assert.Equal(20f, AlertCreaturesPlugin.SwitchMargin.Value);
            Assert.True(Harmony.HasAnyPatches(AlertCreaturesPlugin.Guid));
        }

        [Fact]
        public void ConfigSyncGetsTheNameVersionLockAndEveryOtherSetting()
        {
            ConfigSync sync = Assert.Single(ConfigSync.Instances);

            Assert.Equal(AlertCreaturesPlugin.Guid, sync.Name);
            Assert.Equal(AlertCreaturesPlugin.Name, sync.DisplayName);
            Assert.Equal("1.1.2", sync.CurrentVersion);
            Assert.Equal("1.1.2", sync.MinimumRequiredVersion);
            Assert.True(sync.ModRequired);
            Assert.Equal("Lock Configuration", sync.LockingEntry.Definition.Key);
            Assert.Equal(16, sync.Entries.Distinct().Count());
            Assert.DoesNotContain(sync.LockingEntry, sync.Entries);
        }

        [Fact]
        public void CreaturesNearAPlayerCheckAtTheirGroupsScanInterval()
        {
            AddPlayer(0f);
            AlertCreaturesPlugin.Animals.ScanInterval.Value = 0.3f;
            AlertCreaturesPlugin.Tamed.ScanInterval.Value = 1f;
            MonsterAI monster = Spawn<MonsterAI>("Greydwarf(Clone)", 10f);
            MonsterAI far = Spawn<MonsterAI>("Greydwarf(Clone)", 40f);
            AnimalAI animal = Spawn<AnimalAI>("Deer(Clone)", -10f);
            MonsterAI tamed = Spawn<MonsterAI>("Wolf(Clone)", 5f, tamed: true);

            Update(monster, far, animal, tamed);

            Assert.Equal(0.5f, Timer(monster));
            Assert.Equal(2f, Timer(far));
            Assert.Equal(0.3f, Timer(animal));
            Assert.Equal(1f, Timer(tamed));
        }

        [Fact]
        public void ExcludedCreatureKeepsTheVanillaWaitUntilTheListChanges()
        {
            AddPlayer(0f);
            AlertCreaturesPlugin.ExcludedCreatures.Value = "Greydwarf";
            MonsterAI monster = Spawn<MonsterAI>("Greydwarf(Clone)", 10f);

            Update(monster);
            Assert.Equal(2f, Timer(monster));

            AlertCreaturesPlugin.ExcludedCreatures.Value = "Hen";
            Update(monster);
            Assert.Equal(0.5f, Timer(monster));
        }

        [Fact]
        public void DedicatedServerCountsPeerPositionsOnlyWhenSetTo()
        {
            ZNet.instance = new ZNet { m_dedicated = true };
            ZNet.instance.m_peers.Add(new ZNetPeer { m_refPos = new UnityEngine.Vector3(10f, 0f, 0f) });
            MonsterAI counted = Spawn<MonsterAI>("Greydwarf(Clone)", 0f);
            Update(counted);

            AlertCreaturesPlugin.UsePeerPositions.Value = false;
            MonsterAI ignored = Spawn<MonsterAI>("Greydwarf(Clone)", 0f);
            Update(ignored);

            Assert.Equal(0.5f, Timer(counted));
            Assert.Equal(6f, Timer(ignored));
        }

        [Fact]
        public void CalmBoarFindsNoEnemyBeyondItsAlertRange()
        {
            Player player = AddPlayer(0f);
            MonsterAI far = Spawn<MonsterAI>("Boar(Clone)", 20f);
            MonsterAI near = Spawn<MonsterAI>("Boar(Clone)", -5f);
            MonsterAI unlisted = Spawn<MonsterAI>("Neck(Clone)", -20f);
            far.m_fleeIfNotAlerted = near.m_fleeIfNotAlerted = unlisted.m_fleeIfNotAlerted = true;

            Update(far, near, unlisted);

            Assert.Null(far.GetTargetCreature());
            Assert.Same(player, near.GetTargetCreature());
            Assert.Same(player, unlisted.GetTargetCreature());
        }

        [Fact]
        public void MonsterKeepsItsTargetUnlessTheNewPickIsClearlyCloserOrItsAttacker()
        {
            AlertCreaturesPlugin.SwitchMargin.Value = 3f;

            Assert.True(KeepsOldTarget("Greydwarf(Clone)", 0f, 8f));
            Assert.False(KeepsOldTarget("Greydwarf(Clone)", 1000f, 6f));
            Assert.True(KeepsOldTarget("Greydwarf(Clone)", 2000f, 2f, (monster, old, picked) => monster.OnDamaged(1f, old)));
        }

        [Fact]
        public void MasterSwitchOffLeavesWaitsTargetsAndEnemiesVanilla()
        {
            AlertCreaturesPlugin.ModEnabled.Value = false;
            AlertCreaturesPlugin.SwitchMargin.Value = 3f;
            Player player = AddPlayer(0f);
            MonsterAI monster = Spawn<MonsterAI>("Greydwarf(Clone)", 10f);
            MonsterAI boar = Spawn<MonsterAI>("Boar(Clone)", -20f);
            boar.m_fleeIfNotAlerted = true;

            Update(monster, boar);

            Assert.Equal(2f, Timer(monster));
            Assert.Same(player, boar.GetTargetCreature());
            Assert.False(KeepsOldTarget("Greydwarf(Clone)", 1000f, 8f));
        }

        [Fact]
        public void ErrorInAPatchIsLoggedOnceAndTheUpdateGoesOn()
        {
            AddPlayer(0f);
            // A creature with no name makes the prefab name lookup throw.
            MonsterAI monster = Spawn<MonsterAI>(null, 5f);
            AnimalAI animal = Spawn<AnimalAI>(null, 5f);
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);

            try
            {
                Assert.True(monster.UpdateAI(Step));
                Assert.True(animal.UpdateAI(Step));
                Update(monster, animal);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Single(Regex.Matches(log.ToString(), "Faster target checks failed"));
        }
    }
}
