/*
 * Replaces a character prefab's visible model with a skinned rig built from an embedded model
 * resource, and can also build an alternate skin from a second embedded model. The two resources
 * are parsed once, lazily, by whichever of Data or Arcana is read first. Install builds the rig
 * under the CharacterModel transform, then disables the existing renderers, removes the existing
 * animation drivers, registers the new renderers with the CharacterModel and points ChildLocator
 * entries at the new bones. BuildArcanaSkin must run after Install, because it finds bones and
 * renderers by name inside that rig. Install rolls back on any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace TidehunterMod
{
    /// <summary>
    /// All state is static, so the parsed models, the load attempt and LastSkinSummary are shared
    /// by every prefab this class touches in the process.
    /// </summary>
    internal static class TidehunterModelLoader
    {
        /// <summary>
        /// Manifest resource name of the embedded default model; when GetManifestResourceStream
        /// finds no resource by this name it returns null, and LoadData logs an error and gives up.
        /// </summary>
        private const string ModelResource = "Tidehunter.Assets.tidehunter.model";
        /// <summary>
        /// Manifest resource name of the alternate model that BuildArcanaSkin consumes; its absence
        /// only disables that skin.
        /// </summary>
        private const string ArcanaModelResource = "Tidehunter.Assets.TidehunterArcana.model";
        /// <summary>
        /// Used as the name of the created rig object, as the marker InstallInternal and Rollback
        /// search for, and as an extra lookup key in RemapChildLocator.
        /// </summary>
        internal const string RigName = "TidehunterRig";
        /// <summary>
        /// Height, in the rig's parent space, that the body part's vertical extent is scaled to; a
        /// body spanning 1.43 units gets a rig scale of 2.86 / 1.43 = 2.0.
        /// </summary>
        private const float TargetHeight = 2.86f;

        /// <summary>
        /// Reflection handle to ChildLocator's non-public pair array; GetField returns null when no
        /// such field exists, and RemapChildLocator then does nothing.
        /// </summary>
        private static readonly FieldInfo TransformPairsField = typeof(ChildLocator).GetField(
            "transformPairs",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Reflection handle to CharacterModel's non-public main renderer field; when it is null
        /// RegisterRenderers skips that assignment.
        /// </summary>
        private static readonly FieldInfo MainSkinnedMeshRendererField = typeof(RoR2.CharacterModel).GetField(
            "mainSkinnedMeshRenderer",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Maps ChildLocator entry names to bone names in the rig, compared case-insensitively;
        /// several entries share one bone, for example "MuzzleRight", "GunR" and "HandR" all
        /// resolve to "wrist_R". Only entries that already exist on the locator are changed.
        /// </summary>
        private static readonly Dictionary<string, string> ChildLocatorMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Chest", "spine3" },
                { "Stomach", "spine2" },
                { "Pelvis", "spine1" },
                { "Base", "spine1" },
                { "Root", "root1" },
                { "Head", "head" },
                { "HeadCenter", "head" },
                { "ThighL", "thigh_L" },
                { "ThighR", "thigh_R" },
                { "CalfL", "knee_L" },
                { "CalfR", "knee_R" },
                { "FootL", "ankle_L" },
                { "FootR", "ankle_R" },
                { "UpperArmL", "bicep_L" },
                { "UpperArmR", "bicep_R" },
                { "LowerArmL", "elbow_L" },
                { "LowerArmR", "elbow_R" },
                { "HandL", "wrist_L" },
                { "HandR", "wrist_R" },
                { "GunL", "wrist_L" },
                { "GunR", "wrist_R" },
                { "MuzzleLeft", "wrist_L" },
                { "MuzzleRight", "wrist_R" },
                { "MuzzleCenter", "head" }
            };

        /// <summary>
        /// Parsed default model; stays null when its resource is missing or fails to parse.
        /// </summary>
        private static TidehunterModelData _data;
        /// <summary>
        /// Parsed alternate model; null when missing, unparseable, or when loading stopped before
        /// reaching it.
        /// </summary>
        private static TidehunterModelData _arcana;
        /// <summary>
        /// Set at the start of the first load, so a failed load is never retried and later reads
        /// just return the null fields.
        /// </summary>
        private static bool _loadAttempted;

        /// <summary>
        /// Reading this property the first time loads both models, not just the default one.
        /// </summary>
        internal static TidehunterModelData Data
        {
            get
            {
                if (!_loadAttempted)
                {
                    LoadData();
                }

                return _data;
            }
        }

        /// <summary>
        /// Triggers the same shared load as Data, so whichever property is read first pays for both
        /// parses.
        /// </summary>
        internal static TidehunterModelData Arcana
        {
            get
            {
                if (!_loadAttempted)
                {
                    LoadData();
                }

                return _arcana;
            }
        }

        private static void LoadData()
        {
            // Marked before any work so that an exception or missing resource still counts as the
            // one allowed attempt.
            _loadAttempted = true;

            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ModelResource))
                {
                    if (stream == null)
                    {
                        TidehunterPlugin.Log.LogError("Tidehunter model is missing from the DLL; the survivor keeps the Commando model.");
                        return;
                    }

                    // The buffer is sized from the stream length and filled in a loop because Read
                    // may return fewer bytes than requested; if the stream ends early the loop
                    // stops and the unread tail stays zero-filled.
                    byte[] data = new byte[stream.Length];
                    int offset = 0;
                    while (offset < data.Length)
                    {
                        int read = stream.Read(data, offset, data.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }

                        offset += read;
                    }

                    // Any exception from parsing is caught below, which leaves _data null.
                    _data = TidehunterModelData.Parse(data);
                    // Part names are collected only for the log line.
                    List<string> parts = new List<string>();
                    for (int i = 0; i < _data.Parts.Length; i++)
                    {
                        parts.Add(_data.Parts[i].Name);
                    }

                    TidehunterPlugin.Log.LogInfo(
                        "Tidehunter model loaded: " +
                        _data.Bones.Length + " bones, " +
                        _data.TotalVertexCount + " verts, " +
                        _data.Parts.Length + " parts (" + string.Join(", ", parts.ToArray()) + "), " +
                        _data.Clips.Length + " clips.");
                }
            }
            catch (Exception exception)
            {
                // Clears a partially assigned value so callers see a clean null on failure.
                _data = null;
                TidehunterPlugin.Log.LogError("Could not load the Tidehunter model: " + exception);
            }

            // Reached after a successful load or after a caught exception; the missing-resource
            // return above leaves the method before this point, so in that case Arcana stays null.
            LoadArcana();
        }

        /// <summary>
        /// Mirrors LoadData for the alternate model, but logs warnings instead of errors and only
        /// the exception message, since the default model works without it.
        /// </summary>
        private static void LoadArcana()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ArcanaModelResource))
                {
                    if (stream == null)
                    {
                        TidehunterPlugin.Log.LogWarning("Tidehunter arcana model is missing from the DLL; only the default skin is available.");
                        return;
                    }

                    // Same partial-read loop as LoadData: reads until the buffer is full or the
                    // stream reports no more bytes.
                    byte[] data = new byte[stream.Length];
                    int offset = 0;
                    while (offset < data.Length)
                    {
                        int read = stream.Read(data, offset, data.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }

                        offset += read;
                    }

                    _arcana = TidehunterModelData.Parse(data);
                    TidehunterPlugin.Log.LogInfo(
                        "Tidehunter arcana loaded: " + _arcana.Bones.Length + " bones, " +
                        _arcana.TotalVertexCount + " verts, " + _arcana.Parts.Length + " parts.");
                }
            }
            catch (Exception exception)
            {
                // Clears a partially assigned value so Arcana reads as not loaded.
                _arcana = null;
                TidehunterPlugin.Log.LogWarning("Could not load the Tidehunter arcana model: " + exception.Message);
            }
        }

        /// <summary>
        /// Entry point for one prefab: returns true when the rig is present afterwards, false when
        /// installation was skipped or failed; any exception triggers Rollback so the prefab is
        /// left showing its previous renderers.
        /// </summary>
        internal static bool Install(GameObject prefab)
        {
            try
            {
                return InstallInternal(prefab);
            }
            catch (Exception exception)
            {
                TidehunterPlugin.Log.LogError("Tidehunter model installation failed; the survivor keeps the Commando model: " + exception);
                Rollback(prefab);
                return false;
            }
        }

        /// <summary>
        /// Undoes a partial install by destroying the rig child and re-enabling every renderer
        /// under the CharacterModel; nothing happens when no rig was created. Its own exceptions
        /// are logged, never rethrown.
        /// </summary>
        private static void Rollback(GameObject prefab)
        {
            if (!prefab)
            {
                return;
            }

            try
            {
                RoR2.CharacterModel characterModel = prefab.GetComponentInChildren<RoR2.CharacterModel>(true);
                if (characterModel)
                {
                    Transform existing = characterModel.transform.Find(RigName);
                    if (existing)
                    {
                        // Object.Destroy is deferred until the end of the frame, so the rig's own
                        // renderers are still found and re-enabled by the loop below before they
                        // disappear.
                        UnityEngine.Object.Destroy(existing.gameObject);
                        Renderer[] renderers = characterModel.GetComponentsInChildren<Renderer>(true);
                        for (int i = 0; i < renderers.Length; i++)
                        {
                            if (renderers[i])
                            {
                                renderers[i].enabled = true;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                TidehunterPlugin.Log.LogError("Tidehunter model rollback failed: " + exception);
            }
        }

        /// <summary>
        /// Runs the install steps in order: locate the CharacterModel, pick a material template,
        /// build the rig, attach the animator, then rewire the model. Returns false for a null
        /// prefab, a prefab with no CharacterModel, no model data, or no usable material.
        /// </summary>
        private static bool InstallInternal(GameObject prefab)
        {
            if (!prefab)
            {
                return false;
            }

            RoR2.CharacterModel characterModel = prefab.GetComponentInChildren<RoR2.CharacterModel>(true);
            if (!characterModel)
            {
                TidehunterPlugin.Log.LogWarning("No CharacterModel found on " + prefab.name + "; Tidehunter model not installed.");
                return false;
            }

            Transform modelTransform = characterModel.transform;
            // A rig already under the model means this prefab was installed before, so the call
            // reports success without building a second rig.
            if (modelTransform.Find(RigName))
            {
                return true;
            }

            TidehunterModelData data = Data;
            // An empty skeleton or a model with no vertices cannot produce a usable rig, so the
            // prefab is left untouched.
            if (data == null || data.Bones.Length == 0 || data.TotalVertexCount == 0)
            {
                return false;
            }

            // Read before RemoveCommandoDrivers destroys the skin controllers, because
            // FindTemplateMaterial uses their skin definitions as a second source of materials.
            RoR2.ModelSkinController modelSkinController = characterModel.GetComponent<RoR2.ModelSkinController>();
            Material templateMaterial = FindTemplateMaterial(characterModel, modelSkinController);
            if (!templateMaterial)
            {
                // Fallback to the standard surface shader if no usable template exists.
                Shader fallback = Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard");
                if (fallback)
                {
                    templateMaterial = new Material(fallback);
                    TidehunterPlugin.Log.LogWarning("Commando material was not available; using a fallback shader.");
                }
            }

            // Still null only when no template was found and neither fallback shader exists.
            if (!templateMaterial)
            {
                TidehunterPlugin.Log.LogError("No material was available for the Tidehunter model.");
                return false;
            }

            LogMaterialInfo(templateMaterial);
            // BuildRig parents the rig under the model transform; every later step relies on the
            // rig already being in that hierarchy.
            Transform rig = BuildRig(modelTransform, data, templateMaterial);
            if (!rig)
            {
                return false;
            }

            TidehunterModelAnimator animator = rig.gameObject.AddComponent<TidehunterModelAnimator>();
            animator.InitializeForPrefab();

            // The rewiring order matters: hiding skips renderers inside the rig, RegisterRenderers
            // then replaces the model's renderer list with only the rig's renderers, and the
            // locator is remapped last against the finished bone hierarchy.
            HideCommandoVisuals(characterModel, rig);
            RemoveCommandoDrivers(characterModel, prefab);
            RegisterRenderers(characterModel, rig);
            RemapChildLocator(characterModel.GetComponent<ChildLocator>(), rig, data);
            LogRigPlacement(prefab, characterModel, rig, data);

            TidehunterPlugin.Log.LogInfo(
                "Tidehunter model installed on " + prefab.name +
                ": template=" + templateMaterial.name +
                ", shader=" + templateMaterial.shader.name + ", " +
                "scale=" + rig.localScale.x.ToString("0.0000") + ".");
            return true;
        }

        /// <summary>
        /// Picks the material whose shader looks most like a solid, opaque surface. Live renderers
        /// are scored first; skin definitions are scored only if no renderer material scored above
        /// zero; a new material from a standard shader is the last resort. Example: a skinned
        /// renderer using a deferred standard shader with a main texture and renderQueue 2000
        /// scores 30 + 50 + 10 + 5 = 95, the same material on a plain renderer 65. Ties keep the
        /// earlier candidate because the comparison is strict.
        /// </summary>
        private static Material FindTemplateMaterial(RoR2.CharacterModel characterModel, RoR2.ModelSkinController skins)
        {
            Material best = null;
            int bestScore = int.MinValue;

            // Live renderers first.
            Renderer[] renderers = characterModel.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // A destroyed or null renderer yields a null candidate, which ScoreMaterial rates
                // int.MinValue so it never wins.
                Material candidate = renderers[i] ? renderers[i].sharedMaterial : null;
                int score = ScoreMaterial(candidate, renderers[i] is UnityEngine.SkinnedMeshRenderer);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            // A positive score is required; penalised effect materials can be the highest-scoring
            // candidate yet still be rejected here.
            if (best != null && bestScore > 0)
            {
                return best;
            }

            // Then fall back to the materials of the skin definitions.
            SkinDef[] skinsList = skins ? skins.skins : null;
            if (skinsList != null)
            {
                for (int i = 0; i < skinsList.Length; i++)
                {
                    SkinDef skin = skinsList[i];
                    if (!skin)
                    {
                        continue;
                    }

                    // Skins without parameters or renderer infos contribute nothing and are
                    // skipped.
                    SkinDefParams skinParams = skin.skinDefParams;
                    if (skinParams == null || skinParams.rendererInfos == null)
                    {
                        continue;
                    }

                    for (int j = 0; j < skinParams.rendererInfos.Length; j++)
                    {
                        // Skin materials get no skinned bonus since there is no renderer to
                        // inspect.
                        Material candidate = skinParams.rendererInfos[j].defaultMaterial;
                        int score = ScoreMaterial(candidate, false);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = candidate;
                        }
                    }
                }
            }

            if (best != null && bestScore > 0)
            {
                return best;
            }

            // No suitable template: use a fresh standard material.
            Shader fallbackShader = SafeFindShader("Hopoo Games/Deferred/Standard") ?? SafeFindShader("Standard");
            if (fallbackShader)
            {
                TidehunterPlugin.Log.LogWarning("No solid character material was found; falling back to " + fallbackShader.name + ".");
                Material fallback = new Material(fallbackShader);
                fallback.name = "TidehunterFallbackMaterial";
                return fallback;
            }

            // Reached only when neither shader exists; returns the best-scoring material even with
            // a non-positive score, or null, and callers check for null.
            return best;
        }

        /// <summary>
        /// Wraps Shader.Find so that an exception becomes a null result.
        /// </summary>
        private static Shader SafeFindShader(string name)
        {
            try
            {
                return Shader.Find(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Scores a material for use as a template: int.MinValue for a null material or shader,
        /// fixed negative values for effect-like shader names, otherwise a sum of bonuses and
        /// penalties. Example: a shader named with "/FX/" returns -90 immediately, even on a
        /// skinned renderer, because the skinned bonus is discarded by the early return.
        /// </summary>
        private static int ScoreMaterial(Material material, bool skinned)
        {
            if (!material || !material.shader)
            {
                return int.MinValue;
            }

            // Guards the IndexOf calls below against a null shader name.
            string shaderName = material.shader.name ?? string.Empty;
            int score = skinned ? 30 : 0;

            // Penalties: special auxiliary shaders are not solid character materials.
            if (shaderName.IndexOf("Distortion", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return -100;
            }

            if (shaderName.IndexOf("/FX/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return -90;
            }

            if (shaderName.IndexOf("CloudRemap", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return -90;
            }

            // Bonus for known solid surface shaders.
            if (shaderName.IndexOf("Standard", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 50;
            }

            if (shaderName.IndexOf("Deferred", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 10;
            }

            if (material.HasProperty("_MainTex") && material.GetTexture("_MainTex"))
            {
                score += 5;
            }

            // Queues of 3000 and up are Unity's transparent range, which a solid body material
            // should not use.
            if (material.renderQueue >= 3000)
            {
                score -= 40;
            }

            // Unity's blend factors Zero and One are 0 and 1, so a source factor above 1.5 means
            // the material blends rather than overwrites.
            if (material.HasProperty("_SrcBlend") && material.GetFloat("_SrcBlend") > 1.5f)
            {
                score -= 10;
            }

            return score;
        }

        /// <summary>
        /// Logs the template's shader, property names and keywords; it is diagnostic only, so any
        /// exception is caught and reported as a warning.
        /// </summary>
        private static void LogMaterialInfo(Material template)
        {
            try
            {
                int propertyCount = template.shader ? template.shader.GetPropertyCount() : 0;
                List<string> names = new List<string>(propertyCount);
                for (int i = 0; i < propertyCount; i++)
                {
                    names.Add(template.shader.GetPropertyName(i));
                }

                TidehunterPlugin.Log.LogInfo(
                    "Tidehunter material template shader=" + (template.shader ? template.shader.name : "null") +
                    "; properties=" + string.Join(", ", names.ToArray()) +
                    "; keywords=" + string.Join(", ", template.shaderKeywords));
            }
            catch (Exception exception)
            {
                TidehunterPlugin.Log.LogWarning("Could not inspect the Tidehunter material template: " + exception.Message);
            }
        }

        /// <summary>
        /// Logs the world-space vertical extent of all rig renderers together with the rig, body
        /// and model heights; it returns without logging when no renderer with a mesh exists, which
        /// also guarantees min and max are set before use.
        /// </summary>
        private static void LogRigPlacement(GameObject prefab, RoR2.CharacterModel characterModel, Transform rig, TidehunterModelData data)
        {
            try
            {
                SkinnedMeshRenderer body = rig.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (!body || !body.sharedMesh)
                {
                    return;
                }

                float min = float.MaxValue;
                float max = float.MinValue;
                SkinnedMeshRenderer[] renderers = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (!renderers[i] || !renderers[i].sharedMesh)
                    {
                        continue;
                    }

                    // Renderer.bounds is in world space, so these values include the rig scale and
                    // the prefab's position.
                    Bounds bounds = renderers[i].bounds;
                    if (bounds.min.y < min)
                    {
                        min = bounds.min.y;
                    }

                    if (bounds.max.y > max)
                    {
                        max = bounds.max.y;
                    }
                }

                TidehunterPlugin.Log.LogInfo(
                    "Tidehunter rig placement: localY=" + rig.localPosition.y.ToString("0.000") +
                    ", worldFeet=" + min.ToString("0.000") +
                    ", worldHead=" + max.ToString("0.000") +
                    ", bodyY=" + prefab.transform.position.y.ToString("0.000") +
                    ", modelLocalY=" + characterModel.transform.localPosition.y.ToString("0.000") +
                    ", meshHeight=" + (max - min).ToString("0.000") + ".");
            }
            catch (Exception exception)
            {
                TidehunterPlugin.Log.LogWarning("Could not log the Tidehunter rig placement: " + exception.Message);
            }
        }

        private static SkinnedMeshRenderer FindCommandoRenderer(RoR2.CharacterModel characterModel)
        {
            SkinnedMeshRenderer[] renderers = characterModel.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] && renderers[i].sharedMesh)
                {
                    return renderers[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Clones the template and turns the clone into an opaque, untinted surface carrying the
        /// part's own textures. Every property is written only when the template's shader declares
        /// it, so the same code works across different shaders.
        /// </summary>
        private static Material BuildMaterial(Material template, TidehunterModelData.Part part, string partName)
        {
            Material material = new Material(template);
            material.name = "Tidehunter" + partName + "Material";

            // When the PNG fails to decode, LoadTexture returns null and the template's main
            // texture is cleared rather than kept.
            if (part != null && part.ColorPng != null && part.ColorPng.Length > 0)
            {
                Texture2D color = LoadTexture(part.ColorPng, "Tidehunter" + partName + "Color", false);
                if (material.HasProperty("_MainTex"))
                {
                    material.SetTexture("_MainTex", color);
                }

                if (material.HasProperty("_MainTex_ST"))
                {
                    // Resets tiling to 1,1 and offset to 0,0 so the template's texture transform
                    // does not carry over onto the part's UVs.
                    material.SetVector("_MainTex_ST", new Vector4(1, 1, 0, 0));
                }
            }

            if (part != null && part.NormalPng != null && part.NormalPng.Length > 0)
            {
                // Normal maps store directions rather than colors, so this texture is created
                // linear to skip sRGB conversion.
                Texture2D normal = LoadTexture(part.NormalPng, "Tidehunter" + partName + "Normal", true);
                if (material.HasProperty("_NormalTex"))
                {
                    material.SetTexture("_NormalTex", normal);
                }

                if (material.HasProperty("_NormalTex_ST"))
                {
                    material.SetVector("_NormalTex_ST", new Vector4(1, 1, 0, 0));
                }
            }

            // Neutral tint, solid and opaque. Clear transparency, cutout and effect overlays.
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }

            if (material.HasProperty("_BumpScale"))
            {
                material.SetFloat("_BumpScale", 1f);
            }

            if (material.HasProperty("_NormalStrength"))
            {
                material.SetFloat("_NormalStrength", 1f);
            }

            if (material.HasProperty("_EnableCutout"))
            {
                material.SetFloat("_EnableCutout", 0f);
            }

            if (material.HasProperty("_Cutoff"))
            {
                material.SetFloat("_Cutoff", 0.5f);
            }

            if (material.HasProperty("_ColorsOn"))
            {
                material.SetFloat("_ColorsOn", 0f);
            }

            if (material.HasProperty("_FlowmapOn"))
            {
                material.SetFloat("_FlowmapOn", 0f);
            }

            if (material.HasProperty("_PrintOn"))
            {
                material.SetFloat("_PrintOn", 0f);
            }

            if (material.HasProperty("_DitherOn"))
            {
                material.SetFloat("_DitherOn", 0f);
            }

            if (material.HasProperty("_EliteOn"))
            {
                material.SetFloat("_EliteOn", 0f);
            }

            if (material.HasProperty("_EmPower"))
            {
                material.SetFloat("_EmPower", 0f);
            }

            if (material.HasProperty("_EmTex"))
            {
                material.SetTexture("_EmTex", null);
            }

            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.35f);
            }

            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0f);
            }

            material.enableInstancing = false;
            // Clears the transparency and cutout keywords used by Unity's standard shader family,
            // matching the blend settings written below.
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_ALPHATEST_ON");
            // Mode 0 is Opaque in Unity's standard shader; source factor One and destination
            // factor Zero make each pixel overwrite what is behind it, and depth writing stays on.
            if (material.HasProperty("_Mode"))
            {
                material.SetFloat("_Mode", 0f);
            }

            if (material.HasProperty("_SrcBlend"))
            {
                material.SetFloat("_SrcBlend", 1f);
            }

            if (material.HasProperty("_DstBlend"))
            {
                material.SetFloat("_DstBlend", 0f);
            }

            if (material.HasProperty("_ZWrite"))
            {
                material.SetFloat("_ZWrite", 1f);
            }

            if (material.HasProperty("_Surface"))
            {
                material.SetFloat("_Surface", 0f);
            }

            // A queue of -1 makes the material use its shader's own render queue again instead of
            // the template's.
            material.renderQueue = -1;
            material.SetOverrideTag("RenderType", "Opaque");
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            return material;
        }

        /// <summary>
        /// Decodes PNG bytes into a new texture without mipmaps; the 2x2 size is a placeholder
        /// because LoadImage resizes the texture to the image. On a decode failure the texture is
        /// destroyed and null is returned.
        /// </summary>
        private static Texture2D LoadTexture(byte[] png, string name, bool linear)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear);
            if (!ImageConversion.LoadImage(texture, png))
            {
                TidehunterPlugin.Log.LogError("Could not decode embedded Tidehunter texture " + name + ".");
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            texture.name = name;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 4;
            return texture;
        }

        /// <summary>
        /// Creates the rig object, its bone hierarchy and one skinned renderer per non-empty part,
        /// scaled so the body part's height matches TargetHeight. Throws when the model has no
        /// parts or the chosen body part is null; Install catches that and rolls back.
        /// </summary>
        private static Transform BuildRig(Transform modelTransform, TidehunterModelData data, Material template)
        {
            TidehunterModelData.Part body = FindBodyPart(data);
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            Vector3[] bodyPositions = body.Positions;
            for (int i = 0; i < bodyPositions.Length; i++)
            {
                float y = bodyPositions[i].y;
                if (y < minY)
                {
                    minY = y;
                }

                if (y > maxY)
                {
                    maxY = y;
                }
            }

            float height = maxY - minY;
            // If the body has no vertices, minY and maxY stay at their extremes and the height is
            // negative, so the scale falls back to 1, as it does for a flat body of 0.001 units or
            // less.
            float scale = height > 0.001f ? TargetHeight / height : 1f;

            // Every created object copies the model's layer so cameras and culling treat it like
            // the rest of the model.
            int layer = modelTransform.gameObject.layer;
            GameObject rigObject = new GameObject(RigName);
            rigObject.layer = layer;
            rigObject.transform.SetParent(modelTransform, false);
            rigObject.transform.localPosition = Vector3.zero;
            rigObject.transform.localRotation = Quaternion.identity;
            rigObject.transform.localScale = Vector3.one * scale;

            // Bones are created first and parented in a second pass, so a bone may name a parent
            // with a higher index than its own.
            Transform[] bones = new Transform[data.Bones.Length];
            for (int i = 0; i < data.Bones.Length; i++)
            {
                GameObject bone = new GameObject(data.Bones[i].Name);
                bone.layer = layer;
                bone.transform.SetParent(rigObject.transform, false);
                bones[i] = bone.transform;
            }

            Matrix4x4[] bindposes = new Matrix4x4[data.Bones.Length];
            for (int i = 0; i < data.Bones.Length; i++)
            {
                TidehunterModelData.Bone bone = data.Bones[i];
                Transform boneTransform = bones[i];
                // A bone whose parent index is negative or out of range stays directly under the
                // rig object as a root.
                if (bone.Parent >= 0 && bone.Parent < bones.Length)
                {
                    boneTransform.SetParent(bones[bone.Parent], false);
                }

                // Local transforms are set after parenting, so the stored base pose is interpreted
                // relative to the parent bone.
                boneTransform.localPosition = bone.BasePosition;
                boneTransform.localRotation = bone.BaseRotation;
                boneTransform.localScale = bone.BaseScale;
                // One bindpose array is shared by every part mesh, indexed like the bones array.
                bindposes[i] = bone.InverseBind;
            }

            for (int i = 0; i < data.Parts.Length; i++)
            {
                TidehunterModelData.Part part = data.Parts[i];
                if (part == null || part.Positions == null || part.Positions.Length == 0)
                {
                    continue;
                }

                Mesh mesh = new Mesh();
                mesh.name = "Tidehunter" + part.Name + "Mesh";
                // A 16-bit index buffer cannot address vertex indices above 65535, so larger parts
                // switch to 32-bit indices.
                if (part.Positions.Length > 65535)
                {
                    mesh.indexFormat = IndexFormat.UInt32;
                }

                // Vertices are assigned before the other attributes and the triangles because
                // Unity checks those arrays against the vertex count.
                mesh.vertices = part.Positions;
                mesh.normals = part.Normals;
                mesh.uv = part.Uvs;
                mesh.boneWeights = part.Weights;
                mesh.bindposes = bindposes;
                mesh.triangles = part.Indices;
                // Tangents come from the normals and UVs and are needed for the normal map set in
                // BuildMaterial.
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();

                // The object name comes from PartObjectName; BuildArcanaSkin relies on this same
                // naming to find the renderer whose mesh it replaces.
                GameObject partObject = new GameObject(PartObjectName(part.Name));
                partObject.layer = layer;
                partObject.transform.SetParent(rigObject.transform, false);

                SkinnedMeshRenderer smr = partObject.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                // All parts share one bones array and use the first bone as the root bone.
                smr.bones = bones;
                smr.rootBone = bones.Length > 0 ? bones[0] : null;
                smr.sharedMaterial = BuildMaterial(template, part, part.Name);
                smr.localBounds = mesh.bounds;
                // With this enabled the renderer recomputes its bounds from the current pose every
                // frame, so the initial localBounds from the unposed mesh only serve as a starting
                // value.
                smr.updateWhenOffscreen = true;
                smr.shadowCastingMode = ShadowCastingMode.On;
                smr.receiveShadows = true;
                smr.skinnedMotionVectors = false;
            }

            return rigObject.transform;
        }

        /// <summary>
        /// Capitalises only the first character, invariantly: "body" becomes "Body", "armor"
        /// becomes "Armor", and a null or empty name becomes "Body".
        /// </summary>
        internal static string PartObjectName(string partName)
        {
            if (string.IsNullOrEmpty(partName))
            {
                return "Body";
            }

            return char.ToUpperInvariant(partName[0]) + partName.Substring(1);
        }

        /// <summary>
        /// Builds a skin that swaps the meshes of the installed rig's part renderers for the
        /// alternate model's meshes. Returns null on any failed check or exception, recording the
        /// reason in LastSkinSummary.
        /// </summary>
        internal static RoR2.SkinDef BuildArcanaSkin(GameObject modelRoot, RoR2.CharacterModel characterModel, Transform rig)
        {
            LastSkinSummary = "started";
            try
            {
                TidehunterModelData arcana = Arcana;
                if (arcana == null)
                {
                    LastSkinSummary = "arcana model not loaded";
                    return null;
                }

                if (!rig || !characterModel || !modelRoot)
                {
                    LastSkinSummary = "missing rig/characterModel/modelRoot";
                    return null;
                }

                if (arcana.Parts == null || arcana.Parts.Length == 0)
                {
                    LastSkinSummary = "arcana has no parts";
                    return null;
                }

                // Every arcana bone must exist on the rig; otherwise the skin is refused.
                // Bones nest under each other, so they are looked for in the whole rig, not only among its
                // direct children.
                Transform[] rigTransforms = rig.GetComponentsInChildren<Transform>(true);
                Transform[] bones = new Transform[arcana.Bones.Length];
                for (int i = 0; i < arcana.Bones.Length; i++)
                {
                    // Matches the exact, case-sensitive name; the rig object itself is included in
                    // the search.
                    Transform transform = Array.Find(rigTransforms, t => t.name == arcana.Bones[i].Name);
                    if (!transform)
                    {
                        LastSkinSummary = "missing bone " + arcana.Bones[i].Name;
                        TidehunterPlugin.Log.LogWarning("Tidehunter arcana bone is missing on the rig: " + arcana.Bones[i].Name);
                        return null;
                    }

                    bones[i] = transform;
                }

                // Bindposes are indexed by the alternate model's bone order, which its vertex
                // weights refer to.
                Matrix4x4[] bindposes = new Matrix4x4[arcana.Bones.Length];
                for (int i = 0; i < arcana.Bones.Length; i++)
                {
                    bindposes[i] = arcana.Bones[i].InverseBind;
                }

                // These renderer infos are filled by RegisterRenderers, so an empty list means
                // Install has not run on this model.
                if (characterModel.baseRendererInfos == null || characterModel.baseRendererInfos.Length == 0)
                {
                    LastSkinSummary = "CharacterModel has no baseRendererInfos";
                    return null;
                }

                // A template material for any renderer not replaced by a part.
                Material template = FindTemplateMaterial(characterModel, characterModel.GetComponent<RoR2.ModelSkinController>());
                if (!template)
                {
                    Shader fallbackShader = Shader.Find("Hopoo Games/Deferred/Standard");
                    if (fallbackShader)
                    {
                        template = new Material(fallbackShader);
                    }
                }

                if (!template)
                {
                    LastSkinSummary = "no material template";
                    return null;
                }

                // Includes both the rig's renderers and the disabled original ones; matching below
                // is by object name only.
                SkinnedMeshRenderer[] originalRenderers = characterModel.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (originalRenderers == null || originalRenderers.Length == 0)
                {
                    LastSkinSummary = "no SkinnedMeshRenderer on the model";
                    return null;
                }

                List<RoR2.SkinDefParams.MeshReplacement> meshReplacements = new List<RoR2.SkinDefParams.MeshReplacement>();
                for (int i = 0; i < arcana.Parts.Length; i++)
                {
                    TidehunterModelData.Part part = arcana.Parts[i];
                    if (part == null || part.Positions == null || part.Positions.Length == 0)
                    {
                        continue;
                    }

                    // Part names go through the same PartObjectName conversion as BuildRig, so an
                    // alternate part named "body" targets the rig object "Body".
                    string targetName = PartObjectName(part.Name);
                    SkinnedMeshRenderer target = null;
                    for (int j = 0; j < originalRenderers.Length; j++)
                    {
                        // The first renderer with an exactly equal object name is used; parts with
                        // no match are logged and skipped, not treated as fatal.
                        if (originalRenderers[j] && originalRenderers[j].gameObject.name == targetName)
                        {
                            target = originalRenderers[j];
                            break;
                        }
                    }

                    if (!target)
                    {
                        TidehunterPlugin.Log.LogWarning("Tidehunter arcana could not find renderer '" + targetName + "'.");
                        continue;
                    }

                    // Built exactly like the meshes in BuildRig, but only handed to the skin
                    // rather than assigned to a renderer.
                    Mesh mesh = new Mesh();
                    mesh.name = "TidehunterArcana" + part.Name + "Mesh";
                    if (part.Positions.Length > 65535)
                    {
                        mesh.indexFormat = IndexFormat.UInt32;
                    }

                    mesh.vertices = part.Positions;
                    mesh.normals = part.Normals;
                    mesh.uv = part.Uvs;
                    mesh.boneWeights = part.Weights;
                    mesh.bindposes = bindposes;
                    mesh.triangles = part.Indices;
                    mesh.RecalculateTangents();
                    mesh.RecalculateBounds();

                    RoR2.SkinDefParams.MeshReplacement replacement = new RoR2.SkinDefParams.MeshReplacement();
                    replacement.renderer = target;
                    replacement.mesh = mesh;
                    meshReplacements.Add(replacement);
                }

                // A skin with no replacements would change nothing, so it is not created.
                if (meshReplacements.Count == 0)
                {
                    LastSkinSummary = "no renderer matched any arcana part";
                    return null;
                }

                RoR2.SkinDef skin = ScriptableObject.CreateInstance<RoR2.SkinDef>();
                skin.name = "TidehunterArcanaSkin";
                skin.nameToken = "TIDEHUNTER_SKIN_ARCANA";
                // Wraps the whole portrait texture in a sprite with a centred pivot; without a
                // portrait the passive icon is used.
                skin.icon = TidehunterAssets.Portrait
                    ? Sprite.Create(
                        TidehunterAssets.Portrait,
                        new Rect(0, 0, TidehunterAssets.Portrait.width, TidehunterAssets.Portrait.height),
                        new Vector2(0.5f, 0.5f))
                    : TidehunterAssets.PassiveIcon;
                skin.rootObject = modelRoot;
                // Empty arrays are assigned instead of leaving these members null.
                skin.baseSkins = new RoR2.SkinDef[0];
                skin.unlockableDef = null;

                SkinDefParams skinParams = ScriptableObject.CreateInstance<RoR2.SkinDefParams>();
                skin.skinDefParams = skinParams;
                skinParams.name = "TidehunterArcanaSkinParams";
                // The skin carries no renderer infos, object activations, projectile or minion
                // replacements; its only effect is the mesh swap.
                skinParams.rendererInfos = new RoR2.CharacterModel.RendererInfo[0];
                skinParams.gameObjectActivations = new RoR2.SkinDefParams.GameObjectActivation[0];
                skinParams.meshReplacements = meshReplacements.ToArray();
                skinParams.projectileGhostReplacements = new RoR2.SkinDefParams.ProjectileGhostReplacement[0];
                skinParams.minionSkinReplacements = new RoR2.SkinDefParams.MinionSkinReplacement[0];

                LastSkinSummary = meshReplacements.Count.ToString() + " mesh replacements";
                return skin;
            }
            catch (Exception exception)
            {
                LastSkinSummary = "exception: " + exception.Message;
                TidehunterPlugin.Log.LogWarning("Tidehunter arcana skin build failed: " + exception);
                return null;
            }
        }

        /// <summary>
        /// Returns the part named "body", compared case-insensitively, otherwise the first part;
        /// that first part may be null, and an empty part array throws.
        /// </summary>
        private static TidehunterModelData.Part FindBodyPart(TidehunterModelData data)
        {
            for (int i = 0; i < data.Parts.Length; i++)
            {
                if (data.Parts[i] != null && string.Equals(data.Parts[i].Name, "body", StringComparison.OrdinalIgnoreCase))
                {
                    return data.Parts[i];
                }
            }

            return data.Parts[0];
        }

        /// <summary>
        /// Disables rather than destroys the original renderers, so Rollback can turn them back on;
        /// IsChildOf is also true for the rig transform itself.
        /// </summary>
        private static void HideCommandoVisuals(RoR2.CharacterModel characterModel, Transform rig)
        {
            // Hide every original renderer outside the new rig to prevent a double render.
            Renderer[] renderers = characterModel.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (!renderers[i])
                {
                    continue;
                }

                if (renderers[i].transform.IsChildOf(rig))
                {
                    continue;
                }

                renderers[i].enabled = false;
            }
        }

        /// <summary>
        /// Aim animators are searched from the prefab root, falling back to the model when the root
        /// is null, while animators and skin controllers are searched only under the model; all
        /// removals are deferred by Object.Destroy.
        /// </summary>
        private static void RemoveCommandoDrivers(RoR2.CharacterModel characterModel, GameObject prefabRoot)
        {
            AimAnimator[] aimAnimators = (prefabRoot ? prefabRoot : characterModel.gameObject).GetComponentsInChildren<AimAnimator>(true);
            for (int i = 0; i < aimAnimators.Length; i++)
            {
                if (aimAnimators[i])
                {
                    UnityEngine.Object.Destroy(aimAnimators[i]);
                }
            }

            Animator[] animators = characterModel.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                if (animators[i])
                {
                    UnityEngine.Object.Destroy(animators[i]);
                }
            }

            RoR2.ModelSkinController[] skinControllers = characterModel.GetComponentsInChildren<RoR2.ModelSkinController>(true);
            for (int i = 0; i < skinControllers.Length; i++)
            {
                if (skinControllers[i])
                {
                    UnityEngine.Object.Destroy(skinControllers[i]);
                }
            }
        }

        /// <summary>
        /// Replaces the model's renderer list with one entry per rig renderer, using each
        /// renderer's current material as its default, and marks the model for refresh. The first
        /// renderer found becomes the main renderer when that private field exists.
        /// </summary>
        private static void RegisterRenderers(RoR2.CharacterModel characterModel, Transform rig)
        {
            SkinnedMeshRenderer[] renderers = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (renderers == null || renderers.Length == 0)
            {
                return;
            }

            // The previous renderer infos are discarded entirely, so the hidden originals no
            // longer receive the model's material updates.
            RoR2.CharacterModel.RendererInfo[] infos = new RoR2.CharacterModel.RendererInfo[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                SkinnedMeshRenderer renderer = renderers[i];
                infos[i] = new RoR2.CharacterModel.RendererInfo();
                infos[i].renderer = renderer;
                infos[i].defaultMaterial = renderer ? renderer.sharedMaterial : null;
                infos[i].defaultShadowCastingMode = ShadowCastingMode.On;
                infos[i].ignoreOverlays = false;
                infos[i].hideOnDeath = false;
                infos[i].ignoresMaterialOverrides = false;
            }

            characterModel.baseRendererInfos = infos;
            characterModel.forceUpdate = true;
            if (MainSkinnedMeshRendererField != null)
            {
                MainSkinnedMeshRendererField.SetValue(characterModel, renderers[0]);
            }
        }

        /// <summary>
        /// Repoints existing locator entries at rig bones through ChildLocatorMap. Example: an
        /// entry "MuzzleRight" maps to "wrist_R" and receives the rig transform of that name;
        /// entries with no mapping or no matching bone keep their old transform.
        /// </summary>
        private static void RemapChildLocator(ChildLocator locator, Transform rig, TidehunterModelData data)
        {
            if (!locator || TransformPairsField == null)
            {
                return;
            }

            // Index the rig's transforms by name.
            Dictionary<string, Transform> byName = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
            Transform[] allTransforms = rig.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < allTransforms.Length; i++)
            {
                // When several transforms share a name, the first one returned, starting with the
                // rig itself, is kept.
                if (!byName.ContainsKey(allTransforms[i].name))
                {
                    byName[allTransforms[i].name] = allTransforms[i];
                }
            }

            // The rig is always reachable under its own name, overriding any same-named bone.
            byName[RigName] = rig;

            // Update existing transformPairs entries by their child-locator name.
            Array pairs = TransformPairsField.GetValue(locator) as Array;
            if (pairs == null)
            {
                return;
            }

            for (int i = 0; i < pairs.Length; i++)
            {
                // When the element type is a value type GetValue returns a copy, so the modified
                // pair is written back with SetValue.
                ChildLocator.NameTransformPair pair = (ChildLocator.NameTransformPair)pairs.GetValue(i);
                string boneName;
                Transform transform;
                if (pair.name != null && ChildLocatorMap.TryGetValue(pair.name, out boneName) && byName.TryGetValue(boneName, out transform) && transform)
                {
                    pair.transform = transform;
                    pairs.SetValue(pair, i);
                }
            }

            // Stores the updated array on the locator through the same private field.
            TransformPairsField.SetValue(locator, pairs);
        }

        // Diagnostic state captured during BuildArcanaSkin.
        internal static string LastSkinSummary = "not attempted";
    }
}
