using System.Linq;
using RoR2;
using TidehunterMod;
using UnityEngine;
using Xunit;

namespace TidehunterTests
{
    /// <summary>
    /// Kraken Shell, the relics and the Gush slow with the defaults. A hit of d on Tidehunter (armor 10, shell 15%)
    /// takes d × 100 / 110 × 0.85 off; 10% of his 180 max health is 18.
    /// </summary>
    public class PassiveTests
    {
        private const float Taken = 100f / 110f * 0.85f;

        public PassiveTests() => Game.Load();

        [Fact]
        public void TheShell_CleansesHisDebuffs_AndSpeedsHimUpForTenSeconds_WithItsSound()
        {
            CharacterBody tidehunter = Game.Tidehunter();
            tidehunter.AddTimedBuff(TidehunterBuffs.GushDebuff, 30f);
            Game.Hit(tidehunter, 19f / Taken);

            Assert.False(tidehunter.HasBuff(TidehunterBuffs.GushDebuff));
            Assert.Equal(7f * 1.2f, tidehunter.moveSpeed, 3);
            Assert.True(Game.Sounds("shell.wav").Single().isPlaying);
            World.Run(9.9f);
            Assert.True(tidehunter.HasBuff(TidehunterBuffs.SpeedBuff));
            World.Run(0.2f);
            Assert.Equal(7f, tidehunter.moveSpeed, 3);
        }

        [Fact]
        public void TheShellsDamageSum_CarriesItsRemainderOver()
        {
            CharacterBody tidehunter = Game.Tidehunter();
            Game.Hit(tidehunter, 15f / Taken);
            Assert.False(tidehunter.HasBuff(TidehunterBuffs.SpeedBuff));
            Game.Hit(tidehunter, 4f / Taken);
            Assert.True(tidehunter.HasBuff(TidehunterBuffs.SpeedBuff));

            // 1 of the 19 is left over, so 17.5 more reaches the next 18.
            tidehunter.AddTimedBuff(TidehunterBuffs.GushDebuff, 30f);
            Game.Hit(tidehunter, 17.5f / Taken);
            Assert.False(tidehunter.HasBuff(TidehunterBuffs.GushDebuff));
        }

        [Fact]
        public void EachKill_RaisesHisMaxHealth_TwiceWithTheHeart_KeptByHisMaster_AndAnotherBodysKillGivesNothing()
        {
            CharacterMaster master = Game.Master(), other = Game.Master();
            CharacterBody plain = master.SpawnBody(Vector3.zero), hearted = Game.Tidehunter(Game.WithRelic(2));
            Game.Hit(Game.Enemy(30f, 0f), 5000f, plain);
            Game.Hit(Game.Enemy(-30f, 0f), 5000f, hearted);
            Game.Hit(Game.Enemy(0f, 30f), 5000f, Game.Enemy(0f, -30f));

            Assert.Equal(185f, plain.maxHealth);
            Assert.Equal(190f, hearted.maxHealth);
            World.Run(1f);
            Assert.Equal(185f, plain.maxHealth);

            // The next stage: each master spawns the body again from the prefab.
            CharacterBody again = master.SpawnBody(Vector3.zero), fresh = other.SpawnBody(Vector3.zero);
            World.Step();
            Assert.Equal((185f, 185f), (again.maxHealth, again.healthComponent.health));
            Assert.Equal(180f, fresh.maxHealth);
        }

        [Fact]
        public void TheHeart_HealsThreePercentOfMaxHealthASecond()
        {
            CharacterBody tidehunter = Game.Tidehunter(Game.WithRelic(2));
            tidehunter.healthComponent.health = 100f;
            World.Run(1f);
            Assert.Equal(100f + 180f * 0.03f, tidehunter.healthComponent.health, 2);
        }

        [Fact]
        public void PhaseBoots_AddMoveSpeedAndArmor_AndNoRelicAddsNothing()
        {
            CharacterBody boots = Game.Tidehunter(Game.WithRelic(1)), none = Game.Tidehunter(Game.WithRelic(0));
            Assert.Equal((10.5f, 20f), (boots.moveSpeed, boots.armor));
            Assert.Equal((7f, 10f), (none.moveSpeed, none.armor));
            Assert.Same(TidehunterRelics.None, Game.Relic(none).skillDef);
        }

        [Fact]
        public void AGushedEnemy_IsSlowedAndTakesMoreDamage_ForFourSeconds()
        {
            CharacterBody tidehunter = Game.Tidehunter(), enemy = Game.Enemy(0f, 10f);
            tidehunter.skillLocator.secondary.ExecuteIfReady();
            World.Run(0.2f);
            Assert.Equal(7f * 0.65f, enemy.moveSpeed, 3);
            Assert.Equal(125f, Game.Hit(enemy, 100f).damage, 3);
            World.Run(4f);
            Assert.Equal(7f, enemy.moveSpeed, 3);
            Assert.Equal(100f, Game.Hit(enemy, 100f).damage, 3);
        }
    }
}
