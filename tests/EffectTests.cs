/*
 * Drives the mod's sound and visual effects through the stepped world and checks the objects they
 * leave behind. Each test gets a freshly loaded game, fires a sound directly or through a skill
 * slot, advances time with World.Step or World.Run, and then inspects the live AudioSource or
 * TidehunterMeshVfx components. Expected volumes are written as products of factors, so a change
 * to one factor shows up in the assertion that uses it.
 */
using System.Linq;
using RoR2;
using TidehunterMod;
using UnityEngine;
using Xunit;

namespace TidehunterTests
{
    public class EffectTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this reload runs before each test.
        /// </summary>
        public EffectTests() => Game.Load();

        [Fact]
        public void ASoundsVolume_IsEffectVolumeTimesItsChannels_AndNothingPlaysAtZero()
        {
            TidehunterAudio.Play("primary1.wav", Vector3.zero, 1f, TidehunterAudio.Channel.Primary);
            TidehunterAudio.Play("gush.wav", Vector3.zero, 0.5f, TidehunterAudio.Channel.Skill);
            TidehunterAudio.Play("shell.wav", new Vector3(1f, 2f, 3f), 1f, TidehunterAudio.Channel.Passive);
            Assert.Equal(0.45f * 0.8f, Game.Sounds("primary1.wav").Single().volume, 4);
            // The leading 0.5 is the volume argument passed to Play for gush.wav above.
            Assert.Equal(0.5f * 0.45f * 1f, Game.Sounds("gush.wav").Single().volume, 4);
            AudioSource shell = Game.Sounds("shell.wav").Single();
            Assert.Equal(0.45f * 0.7f, shell.volume, 4);
            Assert.Equal((65f, 1f, AudioRolloffMode.Linear), (shell.maxDistance, shell.spatialBlend, shell.rolloffMode));
            Assert.Equal(new Vector3(1f, 2f, 3f), shell.transform.position);

            TidehunterPlugin.Cfg.SoundVolume.Value = 0f;
            TidehunterAudio.Play("anchor.wav", Vector3.zero, 1f, TidehunterAudio.Channel.Skill);
            // At zero volume no source is created at all, not just a silent one.
            Assert.Empty(Game.Sounds("anchor.wav"));
        }

        [Fact]
        public void EachSkill_PlaysItsSoundAtTheBody_CleaveCyclesThree_AndGushsImpactComesLater()
        {
            CharacterBody tidehunter = Game.Tidehunter();
            SkillLocator skills = tidehunter.skillLocator;
            var names = new System.Collections.Generic.List<string>();
            // Each swing steps once so that its sound exists, then runs 0.8 s (40 steps) so that
            // the skill is ready again and the previous source is gone; Single would throw if two
            // primary sounds were live at once.
            for (int swing = 0; swing < 3; swing++)
            {
                skills.primary.ExecuteIfReady();
                World.Step();
                names.Add(Object.FindObjectsOfType<AudioSource>().Single(s => s.name.StartsWith("TidehunterSound_primary")).name);
                World.Run(0.8f);
            }
            // The names are sorted, so the test checks that the three files were each used once,
            // not which one came first.
            Assert.Equal(new[] { "TidehunterSound_primary1.wav", "TidehunterSound_primary2.wav", "TidehunterSound_primary3.wav" }, names.OrderBy(n => n));

            skills.secondary.ExecuteIfReady();
            World.Run(0.2f);
            Assert.True(Game.Sounds("gush.wav").Single().isPlaying);
            AudioSource impact = Game.Sounds("gush_impact.wav").Single();
            // The impact source already exists and is placed before it starts to play; it plays
            // only after the extra 1.2 s below.
            Assert.False(impact.isPlaying);
            Assert.Equal(0.8f + 62f, impact.transform.position.z, 2);
            World.Run(1.2f);
            Assert.True(impact.isPlaying);
            foreach ((GenericSkill slot, string sound) in new[] { (skills.utility, "anchor.wav"), (skills.special, "ravage.wav") })
            {
                // Each slot gets a second of stepping first so that it is ready when it is
                // executed.
                World.Run(1f);
                slot.ExecuteIfReady();
                World.Step();
                Assert.Equal(tidehunter.transform.position, Game.Sounds(sound).Single().transform.position);
            }
        }

        [Fact]
        public void ASkillsEffects_AppearGrowAndAreGoneAfterTheirLife()
        {
            CharacterBody tidehunter = Game.Tidehunter();
            tidehunter.skillLocator.utility.ExecuteIfReady();
            World.Run(0.3f);
            TidehunterMeshVfx[] effects = Object.FindObjectsOfType<TidehunterMeshVfx>();
            Assert.Contains(effects, e => e.name == "TidehunterRingFX");
            Assert.Contains(effects, e => e.name == "TidehunterDropletFX");
            Transform ring = effects.First(e => e.name == "TidehunterRingFX").transform;
            // The ring's x scale is taken as its radius; after 0.1 s more (5 steps) it must be
            // larger, and 2 s later every effect object must be destroyed.
            float radius = ring.localScale.x;
            World.Run(0.1f);
            Assert.True(ring.localScale.x > radius);
            World.Run(2f);
            Assert.Empty(Object.FindObjectsOfType<TidehunterMeshVfx>());
        }
    }
}
