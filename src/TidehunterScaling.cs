/*
 * Converts a body's max health into extra radius for the skill states, in whole steps whose size
 * is set in config.
 */
using RoR2;
using UnityEngine;

namespace TidehunterMod
{
    internal static class TidehunterScaling
    {
        /// <summary>
        /// Counts the whole HealthPerRadiusStep steps in max health and multiplies them by
        /// RadiusPerStep. A step of 100, 350 health and 0.5 per step give 3 × 0.5 = 1.5. A
        /// non-positive step returns 0, which also prevents division by zero.
        /// </summary>
        internal static float BonusRadius(CharacterBody body)
        {
            if (!body) return 0f;
            var cfg = TidehunterPlugin.Cfg;
            float step = cfg.HealthPerRadiusStep.Value;
            if (step <= 0f) return 0f;
            float healthStat = body.maxHealth;
            if (healthStat <= 0f) return 0f;
            int steps = Mathf.FloorToInt(healthStat / step);
            if (steps <= 0) return 0f;
            return steps * cfg.RadiusPerStep.Value;
        }

        internal static float Radius(CharacterBody body, float baseRadius)
        {
            return Mathf.Max(0.5f, baseRadius) + BonusRadius(body);
        }

        internal static int Steps(CharacterBody body)
        {
            if (!body) return 0;
            float step = TidehunterPlugin.Cfg.HealthPerRadiusStep.Value;
            if (step <= 0f || body.maxHealth <= 0f) return 0;
            return Mathf.FloorToInt(body.maxHealth / step);
        }
    }
}
