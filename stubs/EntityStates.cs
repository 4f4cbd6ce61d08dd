// Stand-in for the game's entity states (EntityStates): the state base classes that skills run as, Idle, and the
// stun state that SetStateOnHurt holds a body in.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        /// <summary>This process drives its own bodies, host or client.</summary>
        public bool isAuthority => true;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class BaseState : EntityState
    {
        public float attackSpeedStat => characterBody ? characterBody.attackSpeed : 1f;

        public Ray GetAimRay()
        {
            InputBankTest aim = outer.GetComponent<InputBankTest>();
            return aim ? new Ray(characterBody.corePosition, aim.aimDirection) : new Ray(transform.position, transform.forward);
        }

        /// <summary>Turns the body to face the aim for the given time.</summary>
        public void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            Vector3 flat = new Vector3(aimRay.direction.x, 0f, aimRay.direction.z);
            if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
        }
    }

    public class BaseSkillState : BaseState { }

    public class Idle : EntityState { }

    public class StunState : EntityState
    {
        public float stunDuration;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}
