// Stand-in for the game's skills (RoR2, RoR2.Skills): skill definitions and families, the skill slots on a
// body with their stock and recharge, the skill locator and the entity state machines that run skill states.
using System;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public float baseRechargeInterval;
        public bool fullRestockOnAssign, mustKeyPress, cancelSprintingOnActivation, canceledFromSprinting;
        public bool beginSkillCooldownOnSkillEnd, isCombatSkill, hideCooldown, hideStockCount, suppressSkillActivation;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants.Length > defaultVariantIndex ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public class UnlockableDef : ScriptableObject { }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            /// <summary>
            /// isFolder and parent are ignored here; the game's node records them and joins the
            /// parent's children.
            /// </summary>
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; }
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public string loadoutTitleToken;
        public bool hideInCharacterSelect, hideInLoadoutSelect;
        [SerializeField] private SkillFamily _skillFamily;
        [NonSerialized] private SkillDef _chosen;
        [NonSerialized] private float _rechargeStopwatch;
        public int stock { get; private set; }

        public SkillFamily skillFamily => _skillFamily;
        /// <summary>The loadout's choice, else the family's default.</summary>
        public SkillDef skillDef => _chosen ? _chosen : _skillFamily ? _skillFamily.defaultSkillDef : null;
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;

        private void Awake() => stock = maxStock;

        internal void SetLoadoutVariant(int variantIndex)
        {
            if (_skillFamily && variantIndex >= 0 && variantIndex < _skillFamily.variants.Length) _chosen = _skillFamily.variants[variantIndex].skillDef;
            stock = maxStock;
        }

        private void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) return;
            _rechargeStopwatch += Time.fixedDeltaTime;
            // Only the base interval counts here; the game also scales it by the body's cooldown
            // modifiers.
            if (_rechargeStopwatch < skillDef.baseRechargeInterval) return;
            _rechargeStopwatch = 0f;
            stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
        }

        /// <summary>Starts the skill's state on its machine when stock allows and the running state may be interrupted.</summary>
        public bool ExecuteIfReady()
        {
            SkillDef def = skillDef;
            if (!def || stock < def.requiredStock) return false;
            EntityStateMachine machine = GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == def.activationStateMachineName);
            if (!machine || !machine.CanInterruptState(def.interruptPriority)) return false;
            // Sprint flags and beginSkillCooldownOnSkillEnd have no effect here, unlike in the
            // game.
            machine.SetNextState((EntityState)Activator.CreateInstance(def.activationState.stateType));
            stock -= def.stockToConsume;
            return true;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        [SerializeField] private GenericSkill[] allSkills = new GenericSkill[0];
        internal GenericSkill[] AllSkills => allSkills;

        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken, keywordToken;
            public Sprite icon;
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType = new SerializableEntityStateType(typeof(Idle));
        [NonSerialized] private EntityState _next;
        public EntityState state { get; private set; }

        private void Awake() => SetState(NewMainState());

        private EntityState NewMainState() => (EntityState)Activator.CreateInstance(mainStateType.stateType ?? typeof(Idle));

        public bool CanInterruptState(InterruptPriority priority) => (_next ?? state) == null || (_next ?? state).GetMinimumInterruptPriority() <= priority;

        /// <summary>Taken up at the machine's next fixed step.</summary>
        public void SetNextState(EntityState next) => _next = next;
        public void SetNextStateToMain() => SetNextState(NewMainState());

        private void SetState(EntityState next)
        {
            state?.OnExit();
            state = next;
            state.outer = this;
            state.OnEnter();
        }

        private void FixedUpdate()
        {
            if (_next != null) { EntityState next = _next; _next = null; SetState(next); }
            state?.FixedUpdate();
        }

        private void Update() => state?.Update();
    }
}
