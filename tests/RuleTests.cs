/*
 * The rules and edges the jobs rest on, related cases grouped.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AlertCreatures.Tests
{
    public class RuleTests : Scene
    {
        [Fact]
        public void NameListsIgnoreSpacesEmptyPartsAndCase()
        {
            AlertCreaturesPlugin.CalmCreatures.Value = " boar, ,Neck,BOAR,";
            AlertCreaturesPlugin.ExcludedCreatures.Value = "";

            Assert.Equal(2, AlertCreaturesPlugin.Calm.Count);
            Assert.Contains("Boar", AlertCreaturesPlugin.Calm);
            Assert.Contains("neck", AlertCreaturesPlugin.Calm);
            Assert.Empty(AlertCreaturesPlugin.Excluded);
        }

        [Fact]
        public void FreshWaitIsToldFromAHeldOneAndFromAWaitThatIsNoScanWait()
        {
            AddPlayer(0f);
            float fresh = 4f;
            float held = 1.5f;

            // The game just set a 4 s wait after a 0.03 s one: not a scan wait.
            CreatureInfo.AfterUpdate(Spawn<MonsterAI>("Greydwarf(Clone)", 5f), ref fresh, 0.03f, Step, AlertCreaturesPlugin.Enemies, 2f, 6f);
            // The game left the scan wait as it was.
            CreatureInfo.AfterUpdate(Spawn<MonsterAI>("Greydwarf(Clone)", 5f), ref held, 1.5f, Step, AlertCreaturesPlugin.Enemies, 2f, 6f);

            Assert.Equal(4f, fresh);
            Assert.Equal(0.5f, held);
        }

        [Fact]
        public void PlayersAreLookedForOncePerCreatureEveryQuarterSecond()
        {
            Player player = AddPlayer(40f);
            MonsterAI monster = Spawn<MonsterAI>("Greydwarf(Clone)", 0f);
            Update(monster);
            Assert.Equal(2f, Timer(monster));

            player.transform.position = new Vector3(5f, 0f, 0f);
            Update(monster);
            Assert.Equal(1.95f, Timer(monster), 3);

            // A countdown of the scan wait, once the next player check is due.
            Time.time += 0.25f;
            Update(monster);
            Assert.Equal(0.5f, Timer(monster));
        }

        [Fact]
        public void SleepingMonsterAndFailedUpdateKeepTheirTimer()
        {
            AddPlayer(0f);
            MonsterAI sleeping = Spawn<MonsterAI>("Greydwarf(Clone)", 5f);
            MonsterAI dead = Spawn<MonsterAI>("Greydwarf(Clone)", 5f);
            AnimalAI deadAnimal = Spawn<AnimalAI>("Deer(Clone)", 5f);
            sleeping.m_sleeping = true;
            dead.GetComponent<Character>().m_dead = deadAnimal.GetComponent<Character>().m_dead = true;
            SetTimer(sleeping, 2f);
            SetTimer(dead, 2f);
            SetTimer(deadAnimal, 2f);

            Update(sleeping, dead, deadAnimal);

            Assert.Equal(1.95f, Timer(sleeping), 3);
            Assert.Equal(2f, Timer(dead));
            Assert.Equal(2f, Timer(deadAnimal));
        }

        [Fact]
        public void PeerExactlyAtRangeIsNotNearAndEmptyPeerSlotsAreSkipped()
        {
            ZNet.instance = new ZNet { m_dedicated = true };
            ZNet.instance.m_peers.Add(null);
            ZNet.instance.m_peers.Add(new ZNetPeer { m_refPos = new Vector3(25f, 0f, 0f) });
            MonsterAI atRange = Spawn<MonsterAI>("Greydwarf(Clone)", 0f);
            MonsterAI inRange = Spawn<MonsterAI>("Greydwarf(Clone)", 10f);

            Update(atRange, inRange);

            Assert.Equal(6f, Timer(atRange));
            Assert.Equal(0.5f, Timer(inRange));
        }

        [Fact]
        public void CalmEndsAtTheAlertRangeEdgeWithTheEnemysRadiusAndOnceAlerted()
        {
            Player player = AddPlayer(0f);
            MonsterAI edge = Spawn<MonsterAI>("Boar(Clone)", 9.5f);
            MonsterAI beyond = Spawn<MonsterAI>("Boar(Clone)", -9.6f);
            MonsterAI alerted = Spawn<MonsterAI>("Boar(Clone)", 30f);
            edge.m_fleeIfNotAlerted = beyond.m_fleeIfNotAlerted = alerted.m_fleeIfNotAlerted = true;
            alerted.OnDamaged(1f, player);

            Update(edge, beyond, alerted);

            Assert.Same(player, edge.GetTargetCreature());
            Assert.Null(beyond.GetTargetCreature());
            Assert.Same(player, alerted.GetTargetCreature());
        }

        [Fact]
        public void FocusHoldsAtAnEqualGapButNotAnUnsensedDeadOrExcludedCase()
        {
            AlertCreaturesPlugin.SwitchMargin.Value = 3f;
            AlertCreaturesPlugin.ExcludedCreatures.Value = "Troll";

            Assert.True(KeepsOldTarget("Greydwarf(Clone)", 0f, 7f));
            Assert.False(KeepsOldTarget("Greydwarf(Clone)", 1000f, 8f, (monster, old, picked) =>
                Traverse.Create(monster).Field<float>("m_timeSinceSensedTargetCreature").Value = 2.5f));
            Assert.False(KeepsOldTarget("Greydwarf(Clone)", 2000f, 8f, (monster, old, picked) => old.m_dead = true));
            Assert.False(KeepsOldTarget("Troll(Clone)", 3000f, 8f));
        }

        [Fact]
        public void FreshAttackerTakesOverAndNoneIsKeptAtZeroSeconds()
        {
            AlertCreaturesPlugin.SwitchMargin.Value = 3f;
            Assert.False(KeepsOldTarget("Greydwarf(Clone)", 0f, 8f, (monster, old, picked) => monster.OnDamaged(1f, picked)));

            AlertCreaturesPlugin.KeepAttackerSeconds.Value = 0f;
            Assert.False(KeepsOldTarget("Greydwarf(Clone)", 1000f, 2f, (monster, old, picked) => monster.OnDamaged(1f, old)));
        }
    }
}
