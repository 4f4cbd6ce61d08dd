// Stand-in for the game's characters and combat (RoR2): bodies and their stats and buffs, health and damage,
// teams, the master that outlives a body, hurtboxes, layers, stuns and the global events, computed for real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public enum DamageType { Generic = 0 }
    public enum DamageTypeExtended { Generic = 0 }
    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        { this.damageType = damageType; this.damageTypeExtended = damageTypeExtended; this.damageSource = damageSource; }
    }

    public struct ProcChainMask { }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public Vector3 position;
        public float damage, procCoefficient;
        public bool crit, rejected;
        public DamageTypeCombo damageType;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody, attackerBody;
        public float damageDealt;
    }

    public interface IOnTakeDamageServerReceiver
    {
        void OnTakeDamageServer(DamageReport damageReport);
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 14 };
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack, isDebuff;
        public Sprite iconSprite;
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public float baseMaxHealth = 100f, levelMaxHealth, baseDamage = 12f, levelDamage, baseArmor, levelArmor;
        public float baseMoveSpeed = 7f, baseAttackSpeed = 1f, baseCrit;
        public float level = 1f;
        /// <summary>Height of the body's core above its feet.</summary>
        public float coreHeight = 1f;

        private readonly Dictionary<BuffDef, int> _buffs = new Dictionary<BuffDef, int>();
        private readonly List<(BuffDef buff, float until)> _timedBuffs = new List<(BuffDef, float)>();
        private readonly System.Random _critRoll = new System.Random();

        /// <summary>The master that spawned the body; none for a body spawned on its own.</summary>
        public CharacterMaster master { get; internal set; }
        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float moveSpeed { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public Vector3 corePosition => transform.position + Vector3.up * coreHeight;
        public BuffDef[] activeBuffsList => _buffs.Where(b => b.Value > 0).Select(b => b.Key).ToArray();

        /// <summary>Stats stand from the start; Start takes them again once the spawn has applied the loadout.</summary>
        private void Awake() => Start();

        private void Start()
        {
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
        }

        /// <summary>Base plus per-level stats; mods change the results after it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            float levels = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * levels;
            damage = baseDamage + levelDamage * levels;
            armor = baseArmor + levelArmor * levels;
            moveSpeed = baseMoveSpeed;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
        }

        /// <summary>Crit chance is in percent.</summary>
        public bool RollCrit() => crit > 0f && _critRoll.NextDouble() * 100.0 < crit;

        public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
        public int GetBuffCount(BuffDef buff) => buff && _buffs.TryGetValue(buff, out int count) ? count : 0;

        public void AddBuff(BuffDef buff) => SetBuffCount(buff, buff.canStack || !HasBuff(buff) ? GetBuffCount(buff) + 1 : 1);
        public void RemoveBuff(BuffDef buff) => SetBuffCount(buff, Math.Max(0, GetBuffCount(buff) - 1));

        /// <summary>A buff that can't stack has its time refreshed instead.</summary>
        public void AddTimedBuff(BuffDef buff, float duration)
        {
            if (!buff) return;
            int existing = _timedBuffs.FindIndex(t => t.buff == buff);
            if (!buff.canStack && existing >= 0)
            {
                _timedBuffs[existing] = (buff, Math.Max(_timedBuffs[existing].until, Time.time + duration));
                return;
            }
            _timedBuffs.Add((buff, Time.time + duration));
            AddBuff(buff);
        }

        public void ClearTimedBuffs(BuffDef buff)
        {
            int removed = _timedBuffs.RemoveAll(t => t.buff == buff);
            for (int i = 0; i < removed; i++) RemoveBuff(buff);
        }

        private void SetBuffCount(BuffDef buff, int count)
        {
            _buffs[buff] = count;
            RecalculateStats();
        }

        private void FixedUpdate()
        {
            foreach ((BuffDef buff, float until) timed in _timedBuffs.Where(t => t.until <= Time.time + 1e-4f).ToArray())
            {
                _timedBuffs.Remove(timed);
                RemoveBuff(timed.buff);
            }
        }
    }

    /// <summary>The player's side that outlives a body: at each stage it spawns the body again from the prefab.</summary>
    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public Loadout loadout = new Loadout();

        public CharacterBody SpawnBody(Vector3 position) => Stage.SpawnBody(bodyPrefab, position, teamIndex, loadout, this);
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 0f;
        public bool alive => health > 0f;

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float healed = Math.Min(amount, fullHealth - health);
            health += Math.Max(0f, healed);
            return Math.Max(0f, healed);
        }

        /// <summary>Armor scales the damage by 100 / (100 + armor); a dead target rejects it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive) { damageInfo.rejected = true; return; }
            float armor = body ? body.armor : 0f;
            // Negative armor also goes through 100 / (100 + armor) here, so armor -50 doubles the
            // damage (10 becomes 20), whereas RoR2 uses 2 - 100 / (100 - armor) below zero, which
            // turns 10 into about 13.3.
            float dealt = damageInfo.damage * 100f / (100f + armor);
            if (damageInfo.crit) dealt *= 2f;
            health -= dealt;
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            var report = new DamageReport { damageInfo = damageInfo, victim = this, victimBody = body, attackerBody = attackerBody, damageDealt = dealt };
            foreach (IOnTakeDamageServerReceiver receiver in GetComponents<IOnTakeDamageServerReceiver>()) receiver.OnTakeDamageServer(report);
            if (!alive) GlobalEventManager.RaiseDeath(report);
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;
        public EntityStateMachine targetStateMachine;

        public void SetStun(float duration)
        {
            if (targetStateMachine) targetStateMachine.SetNextState(new StunState { stunDuration = duration });
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        private static GlobalEventManager _instance;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static GlobalEventManager instance => _instance ? _instance : _instance = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();

        internal static void RaiseDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);

        /// <summary>Item procs would hang here; the stand-in has no items.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }
}
