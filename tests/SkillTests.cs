using RoR2;
using EntityStates;
using TidehunterMod;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace TidehunterTests
{
    /// <summary>Reaches are the defaults at 180 max health, where Leviathan's Reach adds 1 m.</summary>
    public class SkillTests
    {
        private readonly CharacterBody _tidehunter;
        private float Damage(float coefficient) => _tidehunter.damage * coefficient;

        public SkillTests()
        {
            Game.Load();
            _tidehunter = Game.Tidehunter();
        }

        [Fact]
        public void Cleave_HitsEachEnemyInTheConeOnce_AndNoneBehindOutOfReachOrBehindAWall()
        {
            CharacterBody ahead = Game.Enemy(0f, 6.4f), side = Game.Enemy(3f, 3f), wide = Game.Enemy(4f, 1f),
                behind = Game.Enemy(0f, -3f), far = Game.Enemy(0f, 7.7f), walled = Game.Enemy(-2f, 3f);
            Game.Wall(new Vector3(-1.4f, 1f, 2f), new Vector3(1.2f, 3f, 0.2f));
            // A second hurtbox on the same body.
            var extra = new GameObject("SecondHurtBox") { layer = LayerIndex.entityPrecise.intVal };
            extra.transform.SetParent(ahead.transform, false);
            extra.AddComponent<SphereCollider>().center = new Vector3(0f, 1.5f, 0f);
            extra.AddComponent<HurtBox>().healthComponent = ahead.healthComponent;

            Assert.True(Game.Use(_tidehunter.skillLocator.primary, 0.3f));
            Assert.Equal(Damage(3.5f), Game.Lost(ahead), 2);
            Assert.Equal(Damage(3.5f), Game.Lost(side), 2);
            Assert.Equal(new float[4], new[] { Game.Lost(wide), Game.Lost(behind), Game.Lost(far), Game.Lost(walled) });
        }

        [Fact]
        public void Cleave_WaitsForItsCooldown_AndRepeatsWhileTheKeyIsHeld()
        {
            CharacterBody enemy = Game.Enemy(0f, 3f);
            GenericSkill primary = _tidehunter.skillLocator.primary;
            Assert.True(primary.ExecuteIfReady());
            World.Step();
            Assert.False(primary.ExecuteIfReady());
            World.Run(0.44f);
            Assert.True(primary.ExecuteIfReady());

            // Held: pressed again on every step for two seconds, it swings once every 0.45 s cooldown.
            World.Run(1f);
            float before = Game.Lost(enemy);
            for (int step = 0; step < 100; step++) { primary.ExecuteIfReady(); World.Step(); }
            Assert.InRange(Mathf.RoundToInt((Game.Lost(enemy) - before) / Damage(3.5f)), 4, 5);
        }

        [Fact]
        public void Gush_HitsTheBoxAhead_DebuffsItsVictims_AndTiltsWithTheAim()
        {
            CharacterBody near = Game.Enemy(4.4f, 10f), end = Game.Enemy(0f, 62.5f), beside = Game.Enemy(5.6f, 10f), past = Game.Enemy(0f, 64.5f);
            Assert.True(Game.Use(_tidehunter.skillLocator.secondary));
            Assert.Equal(Damage(7f), Game.Lost(near), 2);
            Assert.Equal(Damage(7f), Game.Lost(end), 2);
            Assert.True(near.HasBuff(TidehunterBuffs.GushDebuff));
            Assert.Equal(0f, Game.Lost(beside) + Game.Lost(past));
            Assert.False(beside.HasBuff(TidehunterBuffs.GushDebuff));

            World.Run(7f);
            CharacterBody high = Game.Enemy(0f, 20f, 12f), ground = Game.Enemy(0f, 40f);
            Game.Aim(_tidehunter, new Vector3(0f, 0.6f, 1f));
            Assert.True(Game.Use(_tidehunter.skillLocator.secondary));
            Assert.Equal(Damage(7f), Game.Lost(high), 2);
            Assert.Equal(0f, Game.Lost(ground));
        }

        [Fact]
        public void AnchorSmash_HitsEveryEnemyInReach_ThroughWalls_AndNeitherAlliesNorHimself()
        {
            CharacterBody behind = Game.Enemy(0f, -15f), walled = Game.Enemy(10f, 0f), far = Game.Enemy(0f, 17.2f);
            CharacterBody ally = Game.Enemy(3f, 0f, team: TeamIndex.Player);
            Game.Wall(new Vector3(5f, 1f, 0f), new Vector3(0.5f, 4f, 4f));
            Assert.True(Game.Use(_tidehunter.skillLocator.utility));
            Assert.Equal(Damage(10f), Game.Lost(behind), 2);
            Assert.Equal(Damage(10f), Game.Lost(walled), 2);
            Assert.Equal(0f, Game.Lost(far) + Game.Lost(ally) + Game.Lost(_tidehunter));
        }

        [Fact]
        public void Ravage_HitsEveryEnemyInReach_AndStunsThoseThatCanBeStunned()
        {
            CharacterBody near = Game.Enemy(20f, 20f), steady = Game.Enemy(-25f, 0f), far = Game.Enemy(0f, 32.2f);
            steady.GetComponent<SetStateOnHurt>().canBeStunned = false;
            bool Stunned(CharacterBody body) => body.GetComponent<SetStateOnHurt>().targetStateMachine.state is StunState;

            Assert.True(Game.Use(_tidehunter.skillLocator.special, 0.4f));
            Assert.Equal(Damage(20f), Game.Lost(near), 2);
            Assert.Equal(Damage(20f), Game.Lost(steady), 2);
            Assert.Equal(0f, Game.Lost(far));
            Assert.True(Stunned(near));
            Assert.False(Stunned(steady));
            World.Run(2.3f);
            Assert.True(Stunned(near));
            World.Run(0.3f);
            Assert.False(Stunned(near));
        }

        [Fact]
        public void TheDamageRule_ShieldsTidehunter_AmplifiesGushedTargets_AndLeavesZeroAlone()
        {
            CharacterBody enemy = Game.Enemy(30f, 30f);
            Assert.Equal(85f, Game.Hit(_tidehunter, 100f).damage, 3);
            enemy.AddTimedBuff(TidehunterBuffs.GushDebuff, 4f);
            Assert.Equal(125f, Game.Hit(enemy, 100f).damage, 3);
            _tidehunter.AddTimedBuff(TidehunterBuffs.GushDebuff, 4f);
            Assert.Equal(106.25f, Game.Hit(_tidehunter, 100f).damage, 3);
            float health = _tidehunter.healthComponent.health;
            Assert.Equal(0f, Game.Hit(_tidehunter, 0f).damage);
            Assert.Equal(health, _tidehunter.healthComponent.health);
        }

        [Fact]
        public void LeviathansReach_LengthensCleaveWithMaxHealth_UnlessSwitchedOff()
        {
            _tidehunter.baseMaxHealth = 350f;
            _tidehunter.RecalculateStats();
            CharacterBody edge = Game.Enemy(0f, 9.3f), inside = Game.Enemy(1.5f, 6f);
            Assert.True(Game.Use(_tidehunter.skillLocator.primary, 0.5f));
            Assert.Equal(Damage(3.5f), Game.Lost(edge), 2);

            TidehunterPlugin.Cfg.HealthRadiusAppliesToPrimary.Value = false;
            Assert.True(Game.Use(_tidehunter.skillLocator.primary, 0.5f));
            Assert.Equal(Damage(3.5f), Game.Lost(edge), 2);
            Assert.Equal(Damage(3.5f) * 2f, Game.Lost(inside), 2);
        }

        [Fact]
        public void OnAClient_TheSkillsDealNoDamage()
        {
            CharacterBody enemy = Game.Enemy(0f, 3f);
            NetworkServer.active = false;
            SkillLocator skills = _tidehunter.skillLocator;
            foreach (GenericSkill slot in new[] { skills.primary, skills.secondary, skills.utility, skills.special })
                Assert.True(Game.Use(slot));
            NetworkServer.active = true;
            Assert.Equal(0f, Game.Lost(enemy));
        }
    }
}
