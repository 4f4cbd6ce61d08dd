// Stand-in for the game's content (RoR2): the assets it serves by key (the Commando body prefab and its
// shaders), the lists that content is registered into, survivor definitions, the language tables, and the
// spawning of a body with a loadout that a run would do.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
    }

    /// <summary>The game's language tables; a token reads in the current language, else English, else itself.</summary>
    public static class Language
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>();
        public static string currentLanguageName = "en";

        internal static void Set(string language, string token, string text)
        {
            if (!Tables.TryGetValue(language, out Dictionary<string, string> table)) Tables[language] = table = new Dictionary<string, string>();
            table[token] = text;
        }

        public static string GetString(string token)
            => Tables.TryGetValue(currentLanguageName, out var table) && table.TryGetValue(token, out string text) ? text
               : Tables.TryGetValue("en", out var english) && english.TryGetValue(token, out text) ? text : token;
    }

    /// <summary>A player's choices for one body: a variant per skill slot (by the slot's skillName) and a skin.</summary>
    public class Loadout
    {
        /// <summary>
        /// Keyed by slot name here; the game's loadout stores variants per body index and skill
        /// slot index.
        /// </summary>
        public readonly Dictionary<string, int> skillVariants = new Dictionary<string, int>();
        public int skinIndex;
    }

    public static class Stage
    {
        /// <summary>A live copy of the body prefab on the team, with the loadout's skill variants and skin, and its master if any.</summary>
        public static CharacterBody SpawnBody(GameObject bodyPrefab, Vector3 position, TeamIndex team, Loadout loadout = null, CharacterMaster master = null)
        {
            GameObject copy = UnityEngine.Object.Instantiate(bodyPrefab, position, Quaternion.identity);
            copy.GetComponent<TeamComponent>().teamIndex = team;
            loadout = loadout ?? new Loadout();
            SkillLocator locator = copy.GetComponent<SkillLocator>();
            foreach (GenericSkill slot in locator ? locator.AllSkills : new GenericSkill[0])
                if (slot && loadout.skillVariants.TryGetValue(slot.skillName ?? string.Empty, out int variant)) slot.SetLoadoutVariant(variant);
            ModelSkinController skins = copy.GetComponentInChildren<ModelSkinController>();
            if (skins) skins.ApplySkin(loadout.skinIndex);
            CharacterBody body = copy.GetComponent<CharacterBody>();
            body.master = master;
            return body;
        }
    }

    /// <summary>What the game serves by key, and the lists that mods register their content into.</summary>
    public static class GameContent
    {
        public const string CommandoBodyKey = "RoR2/Base/Commando/CommandoBody.prefab";
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static readonly List<Skills.SkillDef> skillDefs = new List<Skills.SkillDef>();
        public static readonly List<Skills.SkillFamily> skillFamilies = new List<Skills.SkillFamily>();
        public static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        public static readonly List<Type> entityStateTypes = new List<Type>();

        private static readonly Shader Standard = new Shader("Hopoo Games/Deferred/Standard", "_Color", "_MainTex", "_MainTex_ST",
            "_NormalTex", "_NormalTex_ST", "_NormalStrength", "_EmColor", "_EmTex", "_EmPower", "_Smoothness", "_SpecularStrength",
            "_Cull", "_DitherOn", "_FadeBias", "_EnableCutout", "_Cutoff", "_PrintOn", "_FlowmapOn", "_ColorsOn", "_EliteOn", "_SrcBlend", "_DstBlend");
        private static readonly Shader Transparent = new Shader("Hopoo Games/Deferred/Standard Transparent", "_Color", "_MainTex",
            "_EmColor", "_EmPower", "_Smoothness", "_Cull", "_Fade", "_FadeBias", "_SrcBlend", "_DstBlend");
        /// <summary>
        /// Only these three keys resolve and any other gives null; the game serves its assets
        /// through an Addressables catalog.
        /// </summary>
        private static readonly Dictionary<string, Func<object>> Catalog = new Dictionary<string, Func<object>>
        {
            { "RoR2/Base/Shaders/HGStandard.shader", () => Standard },
            { "RoR2/Base/Shaders/HGStandardTransparent.shader", () => Transparent },
            { CommandoBodyKey, () => _commando ? _commando : _commando = BuildCommando() },
        };
        private static GameObject _commando;

        internal static object Load(string key) => key != null && Catalog.TryGetValue(key, out Func<object> load) ? load() : null;

        /// <summary>The Commando body: the parts of it that the mod and the game rest on, as a prefab.</summary>
        private static GameObject BuildCommando()
        {
            var root = new GameObject("CommandoBody") { isPrefab = true };
            CharacterBody body = root.AddComponent<CharacterBody>();
            body.baseNameToken = "COMMANDO_BODY_NAME";
            body.baseMaxHealth = 110f; body.levelMaxHealth = 33f; body.baseDamage = 12f; body.levelDamage = 2.4f; body.baseMoveSpeed = 7f;
            root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>();
            root.AddComponent<InputBankTest>();
            SkillLocator locator = root.AddComponent<SkillLocator>();
            GenericSkill[] slots = new[] { "Primary", "Secondary", "Utility", "Special" }.Select(n =>
            {
                GenericSkill slot = root.AddComponent<GenericSkill>();
                slot.skillName = n;
                return slot;
            }).ToArray();
            locator.primary = slots[0]; locator.secondary = slots[1]; locator.utility = slots[2]; locator.special = slots[3];
            typeof(SkillLocator).GetField("allSkills", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(locator, slots);
            EntityStateMachine bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            root.AddComponent<EntityStateMachine>().customName = "Weapon";
            root.AddComponent<SetStateOnHurt>().targetStateMachine = bodyMachine;

            var model = new GameObject("mdlCommando");
            model.transform.SetParent(Child(root.transform, "ModelBase", Vector3.zero), false);
            // With two vertices and no triangles, the mesh gives only bounds; the game's Commando
            // has a full skinned model.
            var mesh = new Mesh { name = "meshCommando", vertices = new[] { new Vector3(-0.3f, 0f, -0.2f), new Vector3(0.3f, 1.8f, 0.2f) } };
            mesh.RecalculateBounds();
            var material = new Material(Standard) { name = "matCommando" };
            material.SetTexture("_MainTex", new Texture2D(2, 2) { name = "texCommando" });
            var meshObject = new GameObject("CommandoMesh");
            meshObject.transform.SetParent(model.transform, false);
            SkinnedMeshRenderer renderer = meshObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.sharedMaterial = material;
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            var info = new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material };
            characterModel.baseRendererInfos = new[] { info };
            typeof(CharacterModel).GetField("mainSkinnedMeshRenderer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(characterModel, renderer);
            var pairs = new[] { ("Chest", 1.3f), ("Head", 1.7f), ("MuzzleLeft", 1.2f), ("MuzzleRight", 1.2f), ("Base", 0.9f) }
                .Select(p => new ChildLocator.NameTransformPair { name = p.Item1, transform = Child(model.transform, p.Item1, new Vector3(0f, p.Item2, 0f)) }).ToArray();
            ChildLocator childLocator = model.AddComponent<ChildLocator>();
            typeof(ChildLocator).GetField("transformPairs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(childLocator, pairs);
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinCommandoDefault";
            skin.rootObject = model;
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.rendererInfos = new[] { info };
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            model.AddComponent<Animator>();
            model.AddComponent<AimAnimator>();

            Transform hurtBoxObject = Child(model.transform, "HurtBox", Vector3.zero);
            hurtBoxObject.gameObject.layer = LayerIndex.entityPrecise.intVal;
            SphereCollider collider = hurtBoxObject.gameObject.AddComponent<SphereCollider>();
            collider.center = new Vector3(0f, 1f, 0f);
            collider.radius = 0.5f;
            hurtBoxObject.gameObject.AddComponent<HurtBox>().healthComponent = root.GetComponent<HealthComponent>();
            return root;
        }

        private static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child.transform;
        }
    }
}
