/*
 * Checks what loading the plugin registers and how the configuration file feeds it. The first test
 * captures console output during Game.Load and then checks the survivor, its stats, skill states,
 * passive, relic variants, content lists, skins, the progress lines and the written config. The
 * other tests reload the game themselves: one edits the config file and reloads with keepConfig so
 * the edits are read back, one switches the language, and one compares the meshes of the two
 * skins.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Skills;
using TidehunterMod;
using TidehunterMod.States;
using UnityEngine;
using Xunit;

namespace TidehunterTests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingThePlugin_RegistersTheSurvivorWithItsSkillsPassiveRelicSlotAndConfigStats()
        {
            // Console output is redirected for the load alone, and the finally block restores it
            // even when loading throws.
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try { Game.Load(); }
            finally { Console.SetOut(console); }

            // The survivor is taken to be the last one registered, so registration order matters
            // here.
            SurvivorDef survivor = GameContent.survivorDefs.Last();
            GameObject prefab = survivor.bodyPrefab;
            Assert.Equal("TidehunterBody", prefab.name);
            Assert.Contains(prefab, GameContent.bodyPrefabs);
            Assert.Equal("Tidehunter", Language.GetString(survivor.displayNameToken));
            CharacterBody body = prefab.GetComponent<CharacterBody>();
            // The six stats are compared as one tuple so that a failure shows all of them
            // together.
            Assert.Equal((180f, 54f, 14f, 2.8f, 10f, 7f), (body.baseMaxHealth, body.levelMaxHealth, body.baseDamage, body.levelDamage, body.baseArmor, body.baseMoveSpeed));

            SkillLocator locator = body.skillLocator;
            Type[] states = new[] { locator.primary, locator.secondary, locator.utility, locator.special }.Select(s => s.skillDef.activationState.stateType).ToArray();
            Assert.Equal(new[] { typeof(TidehunterSweep), typeof(TidehunterGush), typeof(TidehunterAnchorSmash), typeof(TidehunterRavage) }, states);
            Assert.All(new[] { locator.primary, locator.secondary, locator.utility, locator.special }, s => Assert.NotNull(s.skillDef.icon));
            Assert.Equal("Kraken Shell", Language.GetString(locator.passiveSkill.skillNameToken));
            Assert.NotNull(locator.passiveSkill.icon);
            SkillFamily relics = Game.Relic(body).skillFamily;
            Assert.Equal(new[] { "No Relic", "Phase Boots", "Heart of Tarrasque" }, relics.variants.Select(v => Language.GetString(v.skillDef.skillNameToken)));
            Assert.All(relics.variants, v => Assert.NotNull(v.skillDef.icon));
            Assert.All(TidehunterSkills.SkillFamilies, f => Assert.Contains(f, GameContent.skillFamilies));
            Assert.All(TidehunterSkills.EntityStateTypes, t => Assert.Contains(t, GameContent.entityStateTypes));
            Assert.Contains(TidehunterBuffs.GushDebuff, GameContent.buffDefs);
            Assert.Equal(2, prefab.GetComponentInChildren<ModelSkinController>().skins.Length);

            string text = log.ToString();
            // Each entry is matched as a substring of the captured output, so extra log text does
            // not break the test.
            foreach (string line in new[] { "config bound", "model installed on TidehunterBody", "skills installed", "relic slot installed", "skins installed: 2", "FX ready", "survivor registered" })
                Assert.Contains(line, text);
            string cfg = File.ReadAllText(Game.ConfigFile);
            foreach (string entry in new[] { "[Body]", "BaseHealth = 180", "[Relics.PhaseBoots]", "MoveSpeedBonus = 0.5", "[Audio]", "MaxDistance = 65", "AffectsRavage = true" })
                Assert.Contains(entry, cfg);
        }

        [Fact]
        public void AnEditedConfig_IsWhatTheNextLoadUses_AndOutOfRangeValuesAreClamped()
        {
            Game.Load();
            string cfg = File.ReadAllText(Game.ConfigFile)
                .Replace("BaseHealth = 180", "BaseHealth = 250")
                .Replace("MoveSpeedBonus = 0.5", "MoveSpeedBonus = 5")
                .Replace("Width = 8", "Width = 10");
            File.WriteAllText(Game.ConfigFile, cfg);
            // keepConfig makes the load read the edited file instead of writing fresh defaults
            // over it.
            Game.Load(keepConfig: true);

            Assert.Equal(250f, Game.Prefab.GetComponent<CharacterBody>().baseMaxHealth);
            // The edited 5 comes back as 3, and the clamped value is also written back to the
            // file.
            Assert.Equal(3f, TidehunterPlugin.Cfg.BootsMoveSpeed.Value);
            Assert.Contains("MoveSpeedBonus = 3", File.ReadAllText(Game.ConfigFile));
            CharacterBody tidehunter = Game.Tidehunter(Game.WithRelic(1));
            Assert.Equal(250f, tidehunter.maxHealth);
            // Traced: a base move speed of 7 with the clamped bonus of 3 gives 7 × (1 + 3) = 28.
            Assert.Equal(7f * 4f, tidehunter.moveSpeed, 3);
            Assert.Contains("10m wide", Language.GetString("TIDEHUNTER_GUSH_DESC"));
            // A bonus of 3 appears in the description as 300%.
            Assert.Contains("by 300%", Language.GetString("TIDEHUNTER_RELIC_PHASE_BOOTS_DESC"));
        }

        [Fact]
        public void EveryTokenReadsInEnglishAndInRussian()
        {
            Game.Load();
            string[] tokens = { "TIDEHUNTER_NAME", "TIDEHUNTER_DESCRIPTION", "TIDEHUNTER_PASSIVE_DESC", "TIDEHUNTER_RAVAGE_DESC", "TIDEHUNTER_SKIN_ARCANA",
                "TIDEHUNTER_SKIN_DEFAULT", "BUFF_TIDEHUNTERGUSHDEBUFF_NAME", "TIDEHUNTER_RELIC_TITLE", "TIDEHUNTER_RELIC_HEART_OF_TARRASQUE_DESC" };
            string[] english = tokens.Select(Language.GetString).ToArray();
            // Setting the language name changes which strings Language.GetString returns for the
            // rest of this test.
            Language.currentLanguageName = "ru";
            string[] russian = tokens.Select(Language.GetString).ToArray();
            Assert.Equal("Тайдхантер", russian[0]);
            Assert.All(english.Zip(russian, (en, ru) => (en, ru)), pair => Assert.NotEqual(pair.en, pair.ru));
            // A result that still starts with the token prefix would mean that the token had no
            // translation.
            Assert.DoesNotContain(english.Concat(russian), text => text.StartsWith("TIDEHUNTER_") || text.StartsWith("BUFF_"));
        }

        [Fact]
        public void TheArcanaSkin_ReplacesTheBodysMesh_AndTheDefaultKeepsIt()
        {
            Game.Load();
            CharacterBody arcana = Game.Tidehunter(new Loadout { skinIndex = 1 });
            CharacterBody plain = Game.Tidehunter();

            // Includes inactive children so that the renderer named Body is found even when it is
            // switched off.
            Mesh Body(CharacterBody body) => body.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name == "Body").sharedMesh;
            Assert.Equal("TidehunterArcanabodyMesh", Body(arcana).name);
            Assert.Equal("TidehunterbodyMesh", Body(plain).name);
            // Comparing the vertices as well as the names checks that the Arcana skin really uses
            // different geometry.
            Assert.NotEqual(Body(plain).vertices, Body(arcana).vertices);
        }
    }
}
