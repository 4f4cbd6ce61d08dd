using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TidehunterMod
{
    /// <summary>
    /// Kraken Shell's server side and the Heart of Tarrasque's regeneration. The plug-in adds it to the body
    /// prefab, so every spawned Tidehunter has his own, pointing at his own relic slot.
    /// </summary>
    internal sealed class TidehunterBodyController : MonoBehaviour, IOnTakeDamageServerReceiver
    {
        /// <summary>The loadout's relic slot, set by TidehunterRelics.Build.</summary>
        public GenericSkill relic;

        private CharacterBody _body;
        private float _damageSum;
        private float _ownKillBonus;

        /// <summary>Kill bonuses kept for each master, so the body that it spawns again at the next stage starts with them.</summary>
        private static readonly Dictionary<CharacterMaster, float> MasterKillBonus = new Dictionary<CharacterMaster, float>();

        /// <summary>
        /// Max health gained from kills, kept by the body's master, or by the body itself when it has none;
        /// TidehunterStatsPatch adds it on every recalculation.
        /// </summary>
        internal float KillHealthBonus
        {
            get => !_body || !_body.master ? _ownKillBonus : MasterKillBonus.TryGetValue(_body.master, out float bonus) ? bonus : 0f;
            private set
            {
                if (_body && _body.master) MasterKillBonus[_body.master] = value;
                else _ownKillBonus = value;
            }
        }

        private void Awake()
        {
            _body = GetComponent<CharacterBody>();
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        }

        private void OnDestroy()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
        }

        /// <summary>
        /// Every full CleanseThreshold of max health in the sum of damage taken triggers the shell once; what is
        /// left over counts towards the next one.
        /// </summary>
        public void OnTakeDamageServer(DamageReport damageReport)
        {
            if (!NetworkServer.active || !_body) return;
            TidehunterConfig cfg = TidehunterPlugin.Cfg;
            float threshold = cfg.PassiveThreshold.Value * _body.maxHealth;
            if (threshold <= 0f) return;
            _damageSum += damageReport.damageDealt;
            while (_damageSum >= threshold)
            {
                _damageSum -= threshold;
                Cleanse(cfg);
            }
        }

        private void Cleanse(TidehunterConfig cfg)
        {
            foreach (BuffDef buff in _body.activeBuffsList)
            {
                if (!buff.isDebuff) continue;
                _body.ClearTimedBuffs(buff);
                while (_body.HasBuff(buff)) _body.RemoveBuff(buff);
            }
            if (TidehunterBuffs.SpeedBuff) _body.AddTimedBuff(TidehunterBuffs.SpeedBuff, cfg.PassiveSpeedDuration.Value);
            TidehunterAudio.Play(TidehunterFx.ShellSound, _body.corePosition, 1f, TidehunterAudio.Channel.Passive);
        }

        private void OnCharacterDeath(DamageReport damageReport)
        {
            if (!NetworkServer.active || !_body || damageReport.attackerBody != _body) return;
            TidehunterConfig cfg = TidehunterPlugin.Cfg;
            float gain = cfg.PassiveHealthPerKill.Value;
            if (TidehunterRelics.Has(_body, TidehunterRelics.HeartOfTarrasque)) gain *= cfg.HeartKillHealthMultiplier.Value;
            KillHealthBonus += gain;
            _body.RecalculateStats();
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !_body || !TidehunterRelics.Has(_body, TidehunterRelics.HeartOfTarrasque)) return;
            _body.healthComponent.Heal(_body.maxHealth * TidehunterPlugin.Cfg.HeartRegenFraction.Value * Time.fixedDeltaTime, default, false);
        }
    }

    /// <summary>
    /// Applies the stat changes of the shell's speed buff, the Gush slow, Phase Boots and the kill bonus after the
    /// game has computed a body's stats. The game's setters are private, so they are called through reflection.
    /// </summary>
    [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats))]
    internal static class TidehunterStatsPatch
    {
        private static readonly MethodInfo SetMaxHealth = AccessTools.PropertySetter(typeof(CharacterBody), nameof(CharacterBody.maxHealth));
        private static readonly MethodInfo SetMoveSpeed = AccessTools.PropertySetter(typeof(CharacterBody), nameof(CharacterBody.moveSpeed));
        private static readonly MethodInfo SetArmor = AccessTools.PropertySetter(typeof(CharacterBody), nameof(CharacterBody.armor));

        [HarmonyPostfix]
        private static void Postfix(CharacterBody __instance)
        {
            TidehunterConfig cfg = TidehunterPlugin.Cfg;
            if (!__instance || cfg == null) return;
            // Speed bonuses add up; the slow then takes its share of the result.
            float speedBonus = 0f, slow = 0f, armorBonus = 0f;
            if (TidehunterBuffs.SpeedBuff && __instance.HasBuff(TidehunterBuffs.SpeedBuff)) speedBonus += cfg.PassiveSpeedBonus.Value;
            if (TidehunterBuffs.GushDebuff && __instance.HasBuff(TidehunterBuffs.GushDebuff)) slow = cfg.GushSlow.Value;
            if (TidehunterRelics.Has(__instance, TidehunterRelics.PhaseBoots))
            {
                speedBonus += cfg.BootsMoveSpeed.Value;
                armorBonus += cfg.BootsArmor.Value;
            }
            if (speedBonus != 0f || slow != 0f)
                SetMoveSpeed.Invoke(__instance, new object[] { Mathf.Max(0f, __instance.moveSpeed * (1f + speedBonus) * (1f - slow)) });
            if (armorBonus != 0f) SetArmor.Invoke(__instance, new object[] { __instance.armor + armorBonus });
            var controller = __instance.GetComponent<TidehunterBodyController>();
            if (controller && controller.KillHealthBonus != 0f)
                SetMaxHealth.Invoke(__instance, new object[] { __instance.maxHealth + controller.KillHealthBonus });
        }
    }
}
