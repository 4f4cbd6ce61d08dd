/*
 * Adds an extra loadout slot to the body prefab, offering no relic or one of two relics, and reads
 * the choice back through Selected and Has. Build adds a GenericSkill, links it to the body's
 * TidehunterBodyController, creates three non-combat SkillDefs, and makes a family with None as
 * the default. It then writes that family and the refreshed skill array into private RoR2 fields
 * through reflection. Build must run on a prefab that already carries the controller; until it
 * runs, the three SkillDef properties stay null.
 */
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace TidehunterMod
{
    internal static class TidehunterRelics
    {
        internal const string TitleToken = "TIDEHUNTER_RELIC_TITLE";
        internal const string SlotName = "TidehunterRelic";

        /// <summary>
        /// Reflection lookup of the locator's private GenericSkill array; it yields null if the
        /// field is absent, and RefreshAllSkills checks for that.
        /// </summary>
        private static readonly FieldInfo AllSkillsField = typeof(SkillLocator)
            .GetField("allSkills", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Private backing field of a slot's family, written directly because the family is
        /// assigned in code rather than in the prefab.
        /// </summary>
        private static readonly FieldInfo SkillFamilyField = typeof(GenericSkill)
            .GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static SkillDef None { get; private set; }
        internal static SkillDef PhaseBoots { get; private set; }
        internal static SkillDef HeartOfTarrasque { get; private set; }

        /// <summary>
        /// Returns the SkillDef chosen in the relic slot, or null when the body, its controller or
        /// the controller's slot is missing.
        /// </summary>
        internal static SkillDef Selected(CharacterBody body)
        {
            if (!body) return null;
            var controller = body.GetComponent<TidehunterBodyController>();
            return controller && controller.relic ? controller.relic.skillDef : null;
        }

        /// <summary>
        /// A null relic always gives false, so Has(body, null) never matches a body that has no
        /// selection.
        /// </summary>
        internal static bool Has(CharacterBody body, SkillDef relic)
            => relic && Selected(body) == relic;

        internal static void Build(GameObject bodyPrefab)
        {
            if (!bodyPrefab) return;

            var controller = bodyPrefab.GetComponent<TidehunterBodyController>();
            if (!controller)
            {
                TidehunterPlugin.Log.LogError(
                    "Tidehunter body has no TidehunterBodyController; relics were not installed.");
                return;
            }

            // The order matters. The slot is linked to controller.relic before the defs exist and
            // receives its family only afterwards. RefreshAllSkills must run last so the locator's
            // array includes this new component.
            var slot = bodyPrefab.AddComponent<GenericSkill>();
            if (!slot)
            {
                TidehunterPlugin.Log.LogError("Could not add the relic skill slot to the Tidehunter prefab.");
                return;
            }

            slot.skillName = SlotName;
            slot.loadoutTitleToken = TitleToken;
            slot.hideInCharacterSelect = false;
            slot.hideInLoadoutSelect = false;
            controller.relic = slot;

            None = Create("NONE", "TidehunterRelicNone", TidehunterAssets.PassiveIcon);
            PhaseBoots = Create("PHASE_BOOTS", "TidehunterRelicPhaseBoots", TidehunterAssets.PhaseBootsIcon);
            HeartOfTarrasque = Create("HEART_OF_TARRASQUE", "TidehunterRelicHeart", TidehunterAssets.HeartIcon);

            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "TidehunterRelicFamily";
            family.variants = new[]
            {
                CreateVariant(None),
                CreateVariant(PhaseBoots),
                CreateVariant(HeartOfTarrasque)
            };
            // Index 0 is None, so a loadout where no choice was made gets no relic.
            family.defaultVariantIndex = 0;
            AssignFamily(slot, family);
            TidehunterSkills.SkillFamilies.Add(family);
            RefreshAllSkills(bodyPrefab);

            TidehunterPlugin.Log.LogInfo(
                "Tidehunter relic slot installed: None, Phase Boots, Heart of Tarrasque.");
        }

        /// <summary>
        /// Overwrites the locator's private array with every GenericSkill now on the prefab, so the
        /// slot added in Build is listed with the others. It does nothing, without logging, if the
        /// field or the SkillLocator is missing.
        /// </summary>
        private static void RefreshAllSkills(GameObject bodyPrefab)
        {
            if (AllSkillsField == null) return;
            var locator = bodyPrefab.GetComponent<SkillLocator>();
            if (!locator) return;
            AllSkillsField.SetValue(locator, bodyPrefab.GetComponents<GenericSkill>());
        }

        private static void AssignFamily(GenericSkill slot, SkillFamily family)
        {
            if (SkillFamilyField != null)
                SkillFamilyField.SetValue(slot, family);
            else
                TidehunterPlugin.Log.LogError(
                    "Could not find GenericSkill._skillFamily; relic assignment failed.");
        }

        /// <summary>
        /// Relic defs act as loadout choices only. Each enters Idle on the Body machine, consumes
        /// no stock, has no cooldown, hides its cooldown and stock, and sets
        /// suppressSkillActivation. Tokens take the form TIDEHUNTER_RELIC_ + token + _NAME or
        /// _DESC.
        /// </summary>
        private static SkillDef Create(string token, string skillName, Sprite icon)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = skillName;
            def.skillName = skillName;
            def.skillNameToken = "TIDEHUNTER_RELIC_" + token + "_NAME";
            def.skillDescriptionToken = "TIDEHUNTER_RELIC_" + token + "_DESC";
            def.icon = icon;
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = "Body";
            def.interruptPriority = InterruptPriority.PrioritySkill;
            def.baseMaxStock = 1;
            def.baseRechargeInterval = 0f;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 0;
            def.fullRestockOnAssign = true;
            def.mustKeyPress = true;
            def.cancelSprintingOnActivation = false;
            def.canceledFromSprinting = false;
            def.beginSkillCooldownOnSkillEnd = false;
            def.isCombatSkill = false;
            def.hideCooldown = true;
            def.hideStockCount = true;
            def.suppressSkillActivation = true;
            TidehunterSkills.SkillDefs.Add(def);
            return def;
        }

        /// <summary>
        /// Each variant has no unlockableDef, so no unlock gates it, and its viewable node is keyed
        /// by the def's name token.
        /// </summary>
        private static SkillFamily.Variant CreateVariant(SkillDef def)
            => new SkillFamily.Variant
            {
                skillDef = def,
                unlockableDef = null,
                viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null)
            };
    }
}
