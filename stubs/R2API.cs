// Stand-in for R2API (R2API): adding language tokens and content to the game's tables and lists, and copying a
// prefab into a new prefab.
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value, string language) => Language.Set(language, key, value);
    }

    public static class ContentAddition
    {
        public static bool AddBody(GameObject bodyPrefab) => Add(GameContent.bodyPrefabs, bodyPrefab);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(GameContent.survivorDefs, survivorDef);
        public static bool AddSkillDef(SkillDef skillDef) => Add(GameContent.skillDefs, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(GameContent.skillFamilies, skillFamily);
        public static bool AddBuffDef(BuffDef buffDef) => Add(GameContent.buffDefs, buffDef);
        public static Type AddEntityState(Type entityStateType, out bool wasAdded) { wasAdded = Add(GameContent.entityStateTypes, entityStateType); return entityStateType; }

        private static bool Add<T>(System.Collections.Generic.List<T> list, T item)
        {
            if (item == null || list.Contains(item)) return false;
            list.Add(item);
            return true;
        }
    }

    public static class PrefabAPI
    {
        /// <summary>A copy of the prefab that is itself a prefab: never ticked.</summary>
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject copy = (GameObject)Cloner.Clone(g, false);
            copy.name = nameToSet;
            return copy;
        }
    }
}
