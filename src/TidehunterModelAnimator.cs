using System;
using RoR2;
using UnityEngine;

namespace TidehunterMod
{
    /// <summary>
    /// Plays the model's clips on the rig's bones. The bones are kept in a serialized field, so a spawned copy of
    /// the body animates its own rig; the clips are read from the model that TidehunterModelLoader loaded.
    /// </summary>
    internal sealed class TidehunterModelAnimator : MonoBehaviour
    {
        private const string IdleClip = "idle";

        [SerializeField] private Transform[] bones = new Transform[0];

        private TidehunterModelData.Clip _clip;
        private float _time, _speed = 1f;

        /// <summary>Finds the rig's bones in the model's bone order.</summary>
        internal void InitializeForPrefab()
        {
            TidehunterModelData data = TidehunterModelLoader.Data;
            if (data == null) return;
            Transform[] all = GetComponentsInChildren<Transform>(true);
            bones = new Transform[data.Bones.Length];
            for (int i = 0; i < bones.Length; i++)
                bones[i] = Array.Find(all, t => t.name == data.Bones[i].Name);
        }

        /// <summary>Plays the clip on the body's model over the duration, then returns to idle.</summary>
        internal static void PlaySkill(CharacterBody body, string clipName, float duration)
        {
            TidehunterModelAnimator animator = body ? body.GetComponentInChildren<TidehunterModelAnimator>() : null;
            if (animator) animator.Play(clipName, duration);
        }

        private void Play(string clipName, float duration)
        {
            TidehunterModelData.Clip clip = Find(clipName);
            // An unknown clip leaves the pose and the running clip as they are.
            if (clip == null) return;
            _clip = clip;
            _time = 0f;
            _speed = duration > 0f ? clip.Length / duration : 1f;
        }

        private static TidehunterModelData.Clip Find(string clipName)
        {
            TidehunterModelData data = TidehunterModelLoader.Data;
            return data == null ? null : Array.Find(data.Clips, c => string.Equals(c.Name, clipName, StringComparison.OrdinalIgnoreCase));
        }

        private void Update()
        {
            if (_clip == null) Play(IdleClip, 0f);
            if (_clip == null) return;
            _time += Time.deltaTime * _speed;
            if (_time >= _clip.Length)
            {
                // A finished skill clip rests on its last pose for this frame and hands over to idle; idle loops.
                Apply(_clip, _clip.Length);
                if (_clip.Name == IdleClip) _time -= _clip.Length;
                else Play(IdleClip, 0f);
                return;
            }
            Apply(_clip, _time);
        }

        /// <summary>Each bone's keys are a run in the clip; the pose between two keys is blended.</summary>
        private void Apply(TidehunterModelData.Clip clip, float time)
        {
            TidehunterModelData.Key[] keys = clip.Keys;
            for (int start = 0; start < keys.Length;)
            {
                int end = start;
                while (end + 1 < keys.Length && keys[end + 1].Bone == keys[start].Bone) end++;
                int at = start;
                while (at < end && keys[at + 1].Time <= time) at++;
                TidehunterModelData.Key from = keys[at], to = keys[Math.Min(at + 1, end)];
                float span = to.Time - from.Time;
                float blend = span > 0f ? Mathf.Clamp01((time - from.Time) / span) : 0f;
                Transform bone = from.Bone >= 0 && from.Bone < bones.Length ? bones[from.Bone] : null;
                if (bone)
                {
                    bone.localPosition = Vector3.Lerp(from.Position, to.Position, blend);
                    bone.localRotation = Quaternion.Slerp(from.Rotation, to.Rotation, blend);
                }
                start = end + 1;
            }
        }
    }
}
