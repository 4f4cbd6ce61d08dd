/*
 * Builds the four combat SkillDefs at runtime and installs them in the prefab's primary,
 * secondary, utility and special slots. Each def is wrapped in a one-variant family written into
 * its slot through reflection. Create and Assign both append to the shared SkillDefs and
 * SkillFamilies lists, which TidehunterRelics also fills. Build requires a SkillLocator on the
 * prefab and reads config only once, so later config changes do not reach the defs. It also sets
 * the passive entry on the locator.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using TidehunterMod.States;
using UnityEngine;

namespace TidehunterMod
{
    internal static class TidehunterSkills
    {
        internal static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        /// <summary>
        /// Lists the four entity state types that the skill defs activate.
        /// </summary>
        internal static readonly Type[] EntityStateTypes =
        {
            typeof(TidehunterSweep), typeof(TidehunterGush),
            typeof(TidehunterAnchorSmash), typeof(TidehunterRavage)
        };

        private static readonly FieldInfo SkillFamilyField = typeof(GenericSkill)
            .GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Build(GameObject bodyPrefab)
        {
            var locator = bodyPrefab.GetComponent<SkillLocator>();
            if (!locator) { TidehunterPlugin.Log.LogError("Tidehunter body has no SkillLocator; skills were not installed."); return; }

            var cfg = TidehunterPlugin.Cfg;
            // Cooldowns come from config, so SkillDefs are built at runtime rather than as static assets.
            var primary = Create("PRIMARY", "TidehunterPrimary", TidehunterAssets.PrimaryIcon,
                typeof(TidehunterSweep), "Weapon", cfg.PrimaryCooldown.Value, true);
            // Only the primary passes true, which makes it holdable and interruptible at Any; the
            // other three need a key press and interrupt at Skill priority.
            var secondary = Create("GUSH", "TidehunterGush", TidehunterAssets.GushIcon,
                typeof(TidehunterGush), "Weapon", cfg.GushCooldown.Value, false);
            var utility = Create("ANCHOR", "TidehunterAnchorSmash", TidehunterAssets.AnchorIcon,
                typeof(TidehunterAnchorSmash), "Weapon", cfg.AnchorCooldown.Value, false);
            // Ravage is the only skill given a keyword token, KEYWORD_STUNNING.
            var special = Create("RAVAGE", "TidehunterRavage", TidehunterAssets.RavageIcon,
                typeof(TidehunterRavage), "Weapon", cfg.RavageCooldown.Value, false, "KEYWORD_STUNNING");

            Assign(locator.primary, primary);
            Assign(locator.secondary, secondary);
            Assign(locator.utility, utility);
            Assign(locator.special, special);

            // The passive entry reuses PassiveIcon, the same icon as the None relic choice.
            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "TIDEHUNTER_PASSIVE_NAME",
                skillDescriptionToken = "TIDEHUNTER_PASSIVE_DESC",
                keywordToken = string.Empty,
                icon = TidehunterAssets.PassiveIcon
            };
            TidehunterPlugin.Log.LogInfo("Tidehunter skills installed: Cleave, Gush, Anchor Smash, Ravage.");
        }

        private static SkillDef Create(string token, string skillName, Sprite icon, Type stateType,
            string stateMachine, float cooldown, bool primary, params string[] keywords)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = skillName;
            def.skillName = skillName;
            def.skillNameToken = "TIDEHUNTER_" + token + "_NAME";
            def.skillDescriptionToken = "TIDEHUNTER_" + token + "_DESC";
            def.icon = icon;
            def.activationState = new SerializableEntityStateType(stateType);
            def.activationStateMachineName = stateMachine;
            // The primary's interrupt priority of Any matches what TidehunterSweep returns, and
            // Skill matches the other three states.
            def.interruptPriority = primary ? InterruptPriority.Any : InterruptPriority.Skill;
            def.baseMaxStock = 1;
            def.baseRechargeInterval = cooldown;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.fullRestockOnAssign = true;
            def.mustKeyPress = !primary;
            def.cancelSprintingOnActivation = true;
            def.canceledFromSprinting = false;
            // With this false, the cooldown starts when the skill activates rather than when its
            // state ends.
            def.beginSkillCooldownOnSkillEnd = false;
            def.isCombatSkill = true;
            // Keywords are set only when at least one is passed; otherwise the def keeps its
            // default keywordTokens.
            if (keywords != null && keywords.Length > 0) def.keywordTokens = keywords;
            SkillDefs.Add(def);
            return def;
        }

        /// <summary>
        /// Returns without a message if the slot or def is missing. Otherwise it wraps the def in a
        /// one-variant family named after the skill, for example TidehunterGushFamily.
        /// </summary>
        private static void Assign(GenericSkill slot, SkillDef def)
        {
            if (!slot || !def) return;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = def.skillName + "Family";
            family.variants = new[]
            {
                new SkillFamily.Variant
                {
                    skillDef = def,
                    unlockableDef = null,
                    viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null)
                }
            };
            family.defaultVariantIndex = 0;
            if (SkillFamilyField != null) SkillFamilyField.SetValue(slot, family);
            else TidehunterPlugin.Log.LogError("Could not find GenericSkill._skillFamily; skill assignment failed.");
            SkillFamilies.Add(family);
        }
    }
}
