/*
 * Registers the character's display strings in English and Russian through R2API's LanguageAPI.
 * The numbers in the passive, skill, buff and relic texts come from TidehunterPlugin.Cfg at the
 * moment Init runs, so the text reflects config at that time and is never rebuilt. Fractions are
 * turned into whole percentages before they are inserted. Each token passes through Add, which
 * registers it once per language.
 */
using R2API;
using TidehunterMod.States;
using UnityEngine;

namespace TidehunterMod
{
    internal static class TidehunterTokens
    {
        internal static void Init()
        {
            var cfg = TidehunterPlugin.Cfg;
            // Coefficients and fractions become rounded whole percents: a coefficient of 1.5
            // becomes 150, and a threshold of 0.25 becomes 25.
            int primaryPct = Mathf.RoundToInt(cfg.PrimaryCoefficient.Value * 100f);
            int gushPct = Mathf.RoundToInt(cfg.GushCoefficient.Value * 100f);
            int anchorPct = Mathf.RoundToInt(cfg.AnchorCoefficient.Value * 100f);
            int ravagePct = Mathf.RoundToInt(cfg.RavageCoefficient.Value * 100f);
            int passiveReductionPct = Mathf.RoundToInt(cfg.PassiveDamageReduction.Value * 100f);
            int passiveThresholdPct = Mathf.RoundToInt(cfg.PassiveThreshold.Value * 100f);
            int passiveSpeedPct = Mathf.RoundToInt(cfg.PassiveSpeedBonus.Value * 100f);
            int gushSlowPct = Mathf.RoundToInt(cfg.GushSlow.Value * 100f);
            int gushAmpPct = Mathf.RoundToInt(cfg.GushDamageAmp.Value * 100f);

            Add("TIDEHUNTER_NAME", "Tidehunter", "Тайдхантер");
            Add("TIDEHUNTER_SUBTITLE", "The Leviathan", "Левиафан");
            Add("TIDEHUNTER_SKIN_DEFAULT", "Default", "Стандартный");
            Add("TIDEHUNTER_SKIN_ARCANA", "Arcana", "Аркана");
            // Float config values such as GushWidth.Value are appended with their default string
            // conversion, which follows the current culture's number format. Percentages and the
            // health step are appended as integers. The sizes shown are the configured base
            // values, without the max-health bonus from TidehunterScaling.
            Add("TIDEHUNTER_DESCRIPTION",
                "Tidehunter is a monstrous melee bruiser who shrugs off punishment and answers with crushing "
                + "area attacks.\n\n"
                + "<style=cSub>"
                + "< ! > Kraken Shell reduces incoming damage by " + passiveReductionPct + "%. Every " + passiveThresholdPct
                + "% of maximum health lost cleanses debuffs and grants +" + passiveSpeedPct + "% movement speed for "
                + cfg.PassiveSpeedDuration.Value + "s. Each kill permanently grants +" + cfg.PassiveHealthPerKill.Value + " max health.\n\n"
                + "< ! > Cleave sweeps all enemies in front for " + primaryPct + "% damage.\n\n"
                + "< ! > Gush releases an " + cfg.GushWidth.Value + "m wide, " + cfg.GushLength.Value + "m long wave for "
                + gushPct + "% damage. Victims are slowed by " + gushSlowPct + "% and take " + gushAmpPct + "% more damage.\n\n"
                + "< ! > Anchor Smash crushes everything within " + cfg.AnchorRadius.Value + "m for " + anchorPct + "% damage.\n\n"
                + "< ! > Ravage erupts in a " + cfg.RavageRadius.Value + "m radius for " + ravagePct + "% damage and stuns "
                + "for " + cfg.RavageStun.Value + "s.\n\n"
                + "< ! > Leviathan's Reach: every "
                + Mathf.RoundToInt(cfg.HealthPerRadiusStep.Value)
                + " max health permanently increases all skill radii by "
                + cfg.RadiusPerStep.Value + "m."
                + "</style>",
                "Тайдхантер — огромный боец ближнего боя, который не боится урона и отвечает сокрушительными "
                + "атаками по площади.\n\n"
                + "<style=cSub>"
                + "< ! > Панцирь Кракена снижает входящий урон на " + passiveReductionPct + "%. Каждые " + passiveThresholdPct
                + "% потерянного максимального здоровья снимают дебаффы и дают +" + passiveSpeedPct
                + "% к скорости передвижения на " + cfg.PassiveSpeedDuration.Value + "с. Каждое убийство навсегда даёт +"
                + cfg.PassiveHealthPerKill.Value + " к максимальному здоровью.\n\n"
                + "< ! > Разрез поражает всех врагов перед собой на " + primaryPct + "% урона.\n\n"
                + "< ! > Поток выпускает волну шириной " + cfg.GushWidth.Value + "м и длиной " + cfg.GushLength.Value
                + "м, нанося " + gushPct + "% урона. Цели замедляются на " + gushSlowPct + "% и получают на "
                + gushAmpPct + "% больше урона.\n\n"
                + "< ! > Удар якорем сокрушает всё в радиусе " + cfg.AnchorRadius.Value + "м на " + anchorPct + "% урона.\n\n"
                + "< ! > Разрушение наносит " + ravagePct + "% урона в радиусе " + cfg.RavageRadius.Value + "м и оглушает на "
                + cfg.RavageStun.Value + "с.\n\n"
                + "< ! > Хватка Левиафана: каждые "
                + Mathf.RoundToInt(cfg.HealthPerRadiusStep.Value)
                + " максимального здоровья навсегда увеличивают все радиусы умений на "
                + cfg.RadiusPerStep.Value + "м."
                + "</style>");
            // The outro texts contain no numbers, so they do not depend on config.
            Add("TIDEHUNTER_OUTRO_FLAVOR", "...and so he returned to the deep, his debt to the sea paid in blood.",
                "...и он вернулся в глубины, уплатив морю долг кровью.");
            Add("TIDEHUNTER_OUTRO_FAILURE", "...and so the leviathan sank beneath the waves, one more wreck for the abyss.",
                "...и левиафан опустился под волны, став ещё одним обломком для бездны.");

            Add("TIDEHUNTER_PASSIVE_NAME", "Kraken Shell", "Панцирь Кракена");
            // Uses the same locals as the Kraken Shell paragraph of the main description, so the
            // two texts show the same figures.
            Add("TIDEHUNTER_PASSIVE_DESC",
                "Reduces incoming damage by " + passiveReductionPct + "%. "
                + "Taking damage equal to " + passiveThresholdPct + "% of maximum health cleanses debuffs and grants +"
                + passiveSpeedPct + "% movement speed for " + cfg.PassiveSpeedDuration.Value + "s. "
                + "Each kill permanently grants +" + cfg.PassiveHealthPerKill.Value + " max health.",
                "Снижает входящий урон на " + passiveReductionPct + "%. Получение урона в размере " + passiveThresholdPct
                + "% максимального здоровья снимает дебаффы и даёт +" + passiveSpeedPct
                + "% к скорости передвижения на " + cfg.PassiveSpeedDuration.Value + "с. Каждое убийство навсегда даёт +"
                + cfg.PassiveHealthPerKill.Value + " к максимальному здоровью.");
            Add("TIDEHUNTER_PRIMARY_NAME", "Cleave", "Разрез");
            // The PRIMARY key matches the token passed to TidehunterSkills.Create, which builds
            // TIDEHUNTER_PRIMARY_NAME and _DESC; GUSH, ANCHOR and RAVAGE match in the same way.
            Add("TIDEHUNTER_PRIMARY_DESC", "Sweep the area in front of you for " + primaryPct + "% damage. Hits every enemy in the arc.",
                "Совершите широкий взмах, нанося " + primaryPct + "% урона всем врагам в конусе перед собой.");
            Add("TIDEHUNTER_GUSH_NAME", "Gush", "Поток");
            // Unlike the main description, each skill description also states its cooldown, read
            // from the same config values the SkillDefs were built with.
            Add("TIDEHUNTER_GUSH_DESC",
                "Release a wave " + cfg.GushWidth.Value + "m wide and " + cfg.GushLength.Value + "m long for " + gushPct + "% damage. "
                + "Victims are slowed by " + gushSlowPct + "% and take " + gushAmpPct + "% more damage for "
                + cfg.GushDebuffDuration.Value + "s. Cooldown " + cfg.GushCooldown.Value + "s.",
                "Выпустите волну шириной " + cfg.GushWidth.Value + "м и длиной " + cfg.GushLength.Value + "м, нанося "
                + gushPct + "% урона. Цели замедляются на " + gushSlowPct + "% и получают на " + gushAmpPct
                + "% больше урона в течение " + cfg.GushDebuffDuration.Value + "с. Перезарядка " + cfg.GushCooldown.Value + "с.");
            Add("TIDEHUNTER_ANCHOR_NAME", "Anchor Smash", "Удар якорем");
            Add("TIDEHUNTER_ANCHOR_DESC", "Crush all enemies within " + cfg.AnchorRadius.Value + "m for " + anchorPct
                + "% damage. Cooldown " + cfg.AnchorCooldown.Value + "s.",
                "Сокрушите всех врагов в радиусе " + cfg.AnchorRadius.Value + "м, нанося " + anchorPct
                + "% урона. Перезарядка " + cfg.AnchorCooldown.Value + "с.");
            Add("TIDEHUNTER_RAVAGE_NAME", "Ravage", "Разрушение");
            // The stun time and cooldown are printed as raw floats; only the damage is converted
            // to a percentage.
            Add("TIDEHUNTER_RAVAGE_DESC",
                "Erupt in a " + cfg.RavageRadius.Value + "m radius for " + ravagePct + "% damage and stun enemies for "
                + cfg.RavageStun.Value + "s. Cooldown " + cfg.RavageCooldown.Value + "s.",
                "Нанесите " + ravagePct + "% урона в радиусе " + cfg.RavageRadius.Value + "м и оглушите врагов на "
                + cfg.RavageStun.Value + "с. Перезарядка " + cfg.RavageCooldown.Value + "с.");
            // The buff texts are registered under two key sets, BUFF_TIDEHUNTER… and
            // TIDEHUNTER_SPEED or TIDEHUNTER_GUSH_DEBUFF, with identical strings, so either key
            // resolves to the same text.
            Add("BUFF_TIDEHUNTERSPEEDBUFF_NAME", "Kraken Shell", "Панцирь Кракена");
            Add("BUFF_TIDEHUNTERSPEEDBUFF_DESC", "Movement speed increased by " + passiveSpeedPct + "%.",
                "Скорость передвижения увеличена на " + passiveSpeedPct + "%.");
            Add("BUFF_TIDEHUNTERGUSHDEBUFF_NAME", "Gushed", "Смыт потоком");
            Add("BUFF_TIDEHUNTERGUSHDEBUFF_DESC", "Movement speed reduced by " + gushSlowPct + "% and damage taken increased by "
                + gushAmpPct + "%.",
                "Скорость передвижения снижена на " + gushSlowPct + "%, получаемый урон увеличен на " + gushAmpPct + "%.");
            Add("TIDEHUNTER_SPEED_NAME", "Kraken Shell", "Панцирь Кракена");
            Add("TIDEHUNTER_SPEED_DESC", "Movement speed increased by " + passiveSpeedPct + "%.",
                "Скорость передвижения увеличена на " + passiveSpeedPct + "%.");
            Add("TIDEHUNTER_GUSH_DEBUFF_NAME", "Gushed", "Смыт потоком");
            Add("TIDEHUNTER_GUSH_DEBUFF_DESC", "Movement speed reduced by " + gushSlowPct + "% and damage taken increased by " + gushAmpPct + "%.",
                "Скорость передвижения снижена на " + gushSlowPct + "%, получаемый урон увеличен на " + gushAmpPct + "%.");
            Add("TIDEHUNTER_SCALING_NAME", "Leviathan's Reach", "Хватка Левиафана");
            // Rounded the same way as in the main description, so both texts show the same step: a
            // step of 99.6 reads as 100.
            int stepHp = Mathf.RoundToInt(cfg.HealthPerRadiusStep.Value);
            float stepRadius = cfg.RadiusPerStep.Value;
            Add("TIDEHUNTER_SCALING_DESC",
                "Every " + stepHp + " max health permanently adds +" + stepRadius
                + "m to the radius of Cleave, Gush, Anchor Smash and Ravage.",
                "Каждые " + stepHp + " максимального здоровья навсегда добавляют +" + stepRadius
                + "м к радиусам Разреза, Потока, Удара якорем и Разрушения.");

            // The relic name and description tokens below follow the "TIDEHUNTER_RELIC_" + token +
            // "_NAME"/"_DESC" pattern from TidehunterRelics.Create.
            Add(TidehunterRelics.TitleToken, "Exclusive Relic", "Эксклюзивная реликвия");
            // The speed and regen fractions become percents, while armor and the kill-health
            // multiplier are rounded to whole numbers, so a multiplier of 2.4 would read as 2x.
            int bootsSpeedPct = Mathf.RoundToInt(cfg.BootsMoveSpeed.Value * 100f);
            int bootsArmor = Mathf.RoundToInt(cfg.BootsArmor.Value);
            int heartRegenPct = Mathf.RoundToInt(cfg.HeartRegenFraction.Value * 100f);
            int heartKillMul = Mathf.RoundToInt(cfg.HeartKillHealthMultiplier.Value);
            // NONE, PHASE_BOOTS and HEART_OF_TARRASQUE must match, character for character, the
            // tokens that TidehunterRelics.Build passes to Create.
            Add("TIDEHUNTER_RELIC_NONE_NAME", "No Relic", "Без реликвии");
            Add("TIDEHUNTER_RELIC_NONE_DESC", "Play the Tidehunter without a relic.",
                "Играйте за Тайдхантера без реликвии.");
            Add("TIDEHUNTER_RELIC_PHASE_BOOTS_NAME", "Phase Boots", "Фазовые сапоги");
            Add("TIDEHUNTER_RELIC_PHASE_BOOTS_DESC",
                "Permanently increases movement speed by " + bootsSpeedPct + "% and grants +" + bootsArmor
                + " armor for the whole run.",
                "Навсегда увеличивает скорость передвижения на " + bootsSpeedPct + "% и даёт +" + bootsArmor
                + " к броне на весь забег.");
            Add("TIDEHUNTER_RELIC_HEART_OF_TARRASQUE_NAME", "Heart of Tarrasque", "Сердце Тарраска");
            Add("TIDEHUNTER_RELIC_HEART_OF_TARRASQUE_DESC",
                "Increases max health gained per kill by " + heartKillMul + "x and restores " + heartRegenPct
                + "% of max health per second for the whole run.",
                "Увеличивает прирост максимального здоровья за убийство в " + heartKillMul
                + " раза и восстанавливает " + heartRegenPct + "% максимального здоровья в секунду на весь забег.");
        }

        /// <summary>
        /// Registers the same token under "en" and "ru". Every string above goes through this
        /// helper, so it is the single place where languages are added.
        /// </summary>
        private static void Add(string token, string english, string russian)
        {
            LanguageAPI.Add(token, english, "en");
            LanguageAPI.Add(token, russian, "ru");
        }
    }
}
