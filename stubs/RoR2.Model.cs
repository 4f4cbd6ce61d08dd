// Stand-in for the game's character models (RoR2): the character model and its renderer list, the child
// locator, skins and the skin controller that applies them, the aim animator.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath, ignoresMaterialOverrides;
        }

        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public bool forceUpdate;
        [SerializeField] private SkinnedMeshRenderer mainSkinnedMeshRenderer;
        public SkinnedMeshRenderer MainSkinnedMeshRenderer => mainSkinnedMeshRenderer;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField] private NameTransformPair[] transformPairs = new NameTransformPair[0];

        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }

    /// <summary>
    /// Empty here; the game's aim animator drives the model's aim pitch and yaw animator
    /// parameters.
    /// </summary>
    public class AimAnimator : MonoBehaviour { }

    public class SkinDefParams : ScriptableObject
    {
        [Serializable] public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        [Serializable] public struct GameObjectActivation { }
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }

        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        /// <summary>The model that the renderers named in the params sit under.</summary>
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public UnlockableDef unlockableDef;
        public SkinDefParams skinDefParams;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        /// <summary>
        /// Applies the skin's renderer materials and mesh replacements to this model. The skin names renderers
        /// of the model it was made on; each is found here by its path under the skin's root object.
        /// </summary>
        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            SkinDef skin = skins[skinIndex];
            SkinDefParams parameters = skin.skinDefParams;
            if (!parameters) return;
            // Only materials and mesh replacements are applied here; game-object activations and
            // projectile ghost and minion replacements are ignored, and the model's renderer list
            // is not rewritten as it is in the game.
            foreach (CharacterModel.RendererInfo info in parameters.rendererInfos)
                if (Resolve(skin, info.renderer) is Renderer renderer && info.defaultMaterial) renderer.sharedMaterial = info.defaultMaterial;
            foreach (SkinDefParams.MeshReplacement replacement in parameters.meshReplacements)
            {
                Renderer renderer = Resolve(skin, replacement.renderer);
                if (renderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = replacement.mesh;
                else if (renderer && renderer.GetComponent<MeshFilter>()) renderer.GetComponent<MeshFilter>().sharedMesh = replacement.mesh;
            }
        }

        private Renderer Resolve(SkinDef skin, Renderer renderer)
        {
            if (!renderer || !skin.rootObject) return null;
            var path = new List<string>();
            for (Transform node = renderer.transform; node && node != skin.rootObject.transform; node = node.parent) path.Insert(0, node.name);
            Transform here = transform;
            foreach (string step in path) here = here ? here.Find(step) : null;
            return here ? here.GetComponent<Renderer>() : null;
        }
    }
}
