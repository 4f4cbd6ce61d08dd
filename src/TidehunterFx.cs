/*
 * Builds procedural water effects for the skills and spawns them as short-lived mesh objects.
 * Setup loads a game shader through Addressables with built-in fallbacks, turns embedded PNG art
 * into tinted alpha-cutout materials and generates a quad, a disc and a tentacle mesh in code.
 * Arc, GushWave, AnchorRing and Ravage turn config values and the body's position into sizes,
 * offsets and delays, then hand each piece to Spawn. Spawn attaches a TidehunterMeshVfx that is
 * given the shape and timings. Build must have run first; until it succeeds Ready is false and
 * every effect call returns without spawning anything.
 */
using System.Collections;
using R2API;
using RoR2;
using UnityEngine;

namespace TidehunterMod
{
    internal static class TidehunterFx
    {
        /// <summary>
        /// File names of the skill sounds; only GushImpactSound is played from this class, in
        /// GushWave, and NextPrimarySound picks among the three primary names.
        /// </summary>
        internal const string PrimarySound = "primary1.wav";
        internal const string PrimarySound2 = "primary2.wav";
        internal const string PrimarySound3 = "primary3.wav";
        internal const string GushSound = "gush.wav";
        internal const string GushImpactSound = "gush_impact.wav";
        internal const string AnchorSound = "anchor.wav";
        internal const string RavageSound = "ravage.wav";
        internal const string ShellSound = "shell.wav";

        /// <summary>
        /// Addressables keys of the game's own shaders; LoadShader turns a failed key into a
        /// fallback instead of an exception.
        /// </summary>
        private const string ShaderKey = "RoR2/Base/Shaders/HGStandard.shader";
        private const string TransparentShaderKey = "RoR2/Base/Shaders/HGStandardTransparent.shader";
        /// <summary>
        /// Manifest resource name prefix; LoadArt appends the file name, so "foam.png" is read from
        /// "Tidehunter.Assets.dota.foam.png".
        /// </summary>
        private const string ArtPrefix = "Tidehunter.Assets.dota.";

        /// <summary>
        /// Shared by every spawned effect through sharedMaterial, so all pieces built from one
        /// material look the same; each stays null when no shader was found or Setup threw before
        /// creating it.
        /// </summary>
        private static Material _water, _face, _foam, _splash, _ring, _ringSoft, _tentacle, _droplet;
        private static Mesh _quadMesh, _ringMesh, _tentacleMesh;
        /// <summary>
        /// Set true only once Setup has run to its end without an exception.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Only ever incremented; NextPrimarySound reads it modulo 3.
        /// </summary>
        private static int _primaryIndex;

        /// <summary>
        /// Coroutine wrapper so setup can run from a loading enumerator; all the work happens
        /// synchronously on the first MoveNext.
        /// </summary>
        internal static IEnumerator Build()
        {
            Setup();
            yield break;
        }

        private static void Setup()
        {
            try
            {
                // The standard shader is loaded first so it can be the fallback for the
                // transparent one.
                var standardShader = LoadShader(ShaderKey, "HGStandard");
                var shader = LoadShader(TransparentShaderKey, "HGStandardTransparent", standardShader);
                // Without a shader no materials are made, but the meshes are still built and
                // _ready still becomes true; Ready also needs _water, so effects stay off anyway.
                if (shader)
                {
                    _water = CreateMaterial(shader, LoadArt("water_wave.png"), new Color(0.55f, 0.92f, 1.00f), "TidehunterWaterFX", Vector2.one);
                    _face = CreateMaterial(shader, LoadArt("water_face.png"), new Color(0.62f, 0.95f, 1.00f), "TidehunterWaterFaceFX", Vector2.one);
                    _foam = CreateMaterial(shader, LoadArt("foam.png"), new Color(1f, 1f, 1f), "TidehunterFoamFX", Vector2.one);
                    _splash = CreateMaterial(shader, LoadArt("splash.png"), new Color(0.92f, 0.99f, 1.00f), "TidehunterSplashFX", Vector2.one);
                    _ring = CreateMaterial(shader, LoadArt("ring_wave.png"), new Color(0.62f, 0.94f, 1.00f), "TidehunterRingFX", Vector2.one);
                    _ringSoft = CreateMaterial(shader, LoadArt("ring_fade.png"), new Color(0.85f, 0.98f, 1.00f), "TidehunterRingSoftFX", Vector2.one);
                    _tentacle = CreateMaterial(shader, LoadArt("tentacle.png"), new Color(0.72f, 0.93f, 1.00f), "TidehunterTentacleFX", Vector2.one);
                    _droplet = CreateMaterial(shader, LoadArt("droplet.png"), new Color(0.95f, 1f, 1f), "TidehunterDropletFX", Vector2.one);
                }
                else
                {
                    TidehunterPlugin.Log.LogError("Tidehunter FX: no usable shader was found.");
                }
                _quadMesh = BuildQuadMesh();
                _ringMesh = BuildDiscMesh();
                _tentacleMesh = BuildTentacleMesh();
                _ready = true;
                // One summary line so a missing texture ("noTex") or material ("null") shows up in
                // the log.
                TidehunterPlugin.Log.LogInfo("Tidehunter FX ready: water=" + TexName(_water)
                    + ", face=" + TexName(_face)
                    + ", foam=" + TexName(_foam)
                    + ", ring=" + TexName(_ring)
                    + ", tentacle=" + TexName(_tentacle)
                    + ", " + string.Format("shader={0}, queue={1}, ",
                        _water ? _water.shader.name : "none", _water ? _water.renderQueue : 0)
                    + string.Format("quad={0}, ringMesh={1}, tentacleMesh={2}.",
                        _quadMesh != null, _ringMesh != null, _tentacleMesh != null));
            }
            catch (System.Exception error)
            {
                // Any failure above leaves every effect method returning early, while the skills
                // themselves keep working.
                _ready = false;
                TidehunterPlugin.Log.LogError("Tidehunter FX setup failed (skills still work): " + error);
            }
        }

        private static string TexName(Material material)
        {
            if (!material)
                return "null";
            return material.mainTexture ? material.mainTexture.name : "noTex";
        }

        /// <summary>
        /// Returns the Addressables shader when the load succeeds with a non-null result; otherwise
        /// it logs a warning and drops through to the fallback chain below.
        /// </summary>
        private static Shader LoadShader(string key, string label, Shader fallback = null)
        {
            try
            {
                var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Shader>(key);
                // Blocks until the load finishes, so the shader can be used right away within
                // Setup.
                handle.WaitForCompletion();
                if (handle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded && handle.Result)
                    return handle.Result;
                TidehunterPlugin.Log.LogWarning("Tidehunter shader key was not found: " + key);
            }
            catch (System.Exception error)
            {
                TidehunterPlugin.Log.LogWarning("Tidehunter " + label + " shader load failed: " + error.Message);
            }
            // The given shader, else the built-in ones, are the fallback; this returns null if none of them exist.
            return fallback ? fallback : TryFind("Standard") ?? TryFind("Unlit/Color") ?? TryFind("Sprites/Default");
        }

        /// <summary>
        /// Shader.Find yields null for an unknown name, and exceptions are turned into null too, so
        /// the ?? chain in LoadShader moves on to the next name.
        /// </summary>
        private static Shader TryFind(string name)
        {
            try { return Shader.Find(name); }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Reads one embedded PNG into a readable texture; returns null and logs when the resource
        /// is missing, cannot be read or cannot be decoded.
        /// </summary>
        private static Texture2D LoadArt(string fileName)
        {
            try
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(ArtPrefix + fileName))
                {
                    if (stream == null)
                    {
                        TidehunterPlugin.Log.LogWarning("Tidehunter effect art is missing: " + fileName);
                        return null;
                    }
                    // Stream.Read may return fewer bytes than requested, so reading loops until
                    // the buffer is full or the stream returns no more data.
                    var bytes = new byte[stream.Length];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0)
                            break;
                        offset += read;
                    }
                    // The 2x2 size is a placeholder; LoadImage replaces it with the decoded
                    // image's own size.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, bytes))
                    {
                        TidehunterPlugin.Log.LogWarning("Could not decode Tidehunter effect art: " + fileName);
                        // The unused texture is destroyed so a failed decode leaves no orphaned
                        // object behind.
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }
                    texture.name = "Tidehunter_" + System.IO.Path.GetFileNameWithoutExtension(fileName);
                    // Clamp stops the image from repeating at its edges when it is stretched over
                    // a quad.
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    texture.anisoLevel = 2;
                    return texture;
                }
            }
            catch (System.Exception error)
            {
                TidehunterPlugin.Log.LogWarning("Tidehunter effect art load failed (" + fileName + "): " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Every property is set only if the shader exposes it, so the same call works for
        /// HGStandard, its transparent variant and the built-in fallback shaders; the tint goes to
        /// each colour property name the shader has.
        /// </summary>
        private static Material CreateMaterial(Shader shader, Texture2D texture, Color tint, string name, Vector2 tiling)
        {
            var material = new Material(shader);
            material.name = name;
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", tint);
            if (material.HasProperty("_TintColor"))
                material.SetColor("_TintColor", tint);
            if (material.HasProperty("_MainColor"))
                material.SetColor("_MainColor", tint);
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", 0.85f);
            if (material.HasProperty("_Smoothness"))
                material.SetFloat("_Smoothness", 0.85f);
            if (material.HasProperty("_Metallic"))
                material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_SpecularStrength"))
                material.SetFloat("_SpecularStrength", 1f);
            if (material.HasProperty("_EmPower"))
                material.SetFloat("_EmPower", 0.25f);
            if (material.HasProperty("_EmColor"))
                material.SetColor("_EmColor", new Color(0.45f, 0.8f, 0.95f));
            if (material.HasProperty("_DitherOn"))
                material.SetFloat("_DitherOn", 1f);
            if (material.HasProperty("_Fade"))
                material.SetFloat("_Fade", 1f);
            if (material.HasProperty("_FadeBias"))
                material.SetFloat("_FadeBias", 0.35f);
            if (material.HasProperty("_EnableCutout"))
                material.SetFloat("_EnableCutout", 1f);
            if (material.HasProperty("_Cutoff"))
                material.SetFloat("_Cutoff", 0.2f);
            // A cull value of 0 turns back-face culling off in shaders that read this property, so
            // quads remain visible from both sides.
            if (material.HasProperty("_Cull"))
                material.SetFloat("_Cull", 0f);
            // With no texture the material stays a flat tint; tiling applies only together with a
            // texture.
            if (texture && material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", texture);
                material.mainTextureScale = tiling;
            }
            // Blended modes are switched off and alpha testing on, so pixels are either drawn or
            // cut away at _Cutoff, where the shader has it, rather than blended.
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.EnableKeyword("_ALPHATEST_ON");
            material.SetOverrideTag("RenderType", "TransparentCutout");
            // Set after the keywords and tag so it replaces the shader's default queue; 2450 is
            // Unity's alpha-test queue, matching the TransparentCutout tag.
            material.renderQueue = 2450;
            material.enableInstancing = false;
            return material;
        }

        /// <summary>
        /// Cycles the three primary sounds: counter 0 gives primary1, 1 gives primary2, 2 gives
        /// primary3, 3 gives primary1 again. The counter is static, so the cycle is shared by every
        /// caller.
        /// </summary>
        internal static string NextPrimarySound()
        {
            int index = _primaryIndex++ % 3;
            if (index == 1)
                return PrimarySound2;
            if (index == 2)
                return PrimarySound3;
            return PrimarySound;
        }

        /// <summary>
        /// Two water quads are fanned in front of the body, one aimed straight ahead and one turned
        /// 62 degrees, followed by a soft ground ring and droplets.
        /// </summary>
        internal static void Arc(CharacterBody body, Vector3 direction)
        {
            if (!Ready(body) || _quadMesh == null)
                return;
            // Only the horizontal part of the aim is used, so the arc stays upright even when the
            // aim tilts up or down.
            var forward = Flatten(direction, body.transform.forward);
            var center = body.corePosition + forward * 1.0f + Vector3.up * 0.45f;
            float scale = 1.0f;
            // With base range 3 and a scaled radius of 4.5, scale is 1.5; the Max(1f) keeps the
            // arc from ever shrinking below its base size.
            if (TidehunterPlugin.Cfg.HealthRadiusAppliesToPrimary.Value)
            {
                // Clamped to at least 0.5 so the division below never uses a zero or negative
                // range.
                float baseRange = Mathf.Max(0.5f, TidehunterPlugin.Cfg.PrimaryRange.Value);
                scale = Mathf.Max(1f, TidehunterScaling.Radius(body, baseRange) / baseRange);
            }
            for (int face = 0; face < 2; face++)
            {
                // The second face is turned 62 degrees and starts 0.02 later than the first.
                var rotation = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(0f, face * 62f, 0f);
                Spawn(TidehunterMeshVfx.Shape.Wave, _quadMesh, _water, body, center, rotation,
                    0.34f, 2.6f * scale, 1.5f * scale, 0f, 1.9f * scale, forward, face * 0.02f);
            }
            SpawnGroundRing(body, body.corePosition + forward * 1.5f * scale, 1.5f * scale, 0.34f, _ringSoft, 0.55f);
            SpawnDroplets(body, body.corePosition + forward * 1.4f * scale, 7, 0.7f * scale, 0.9f);
        }

        internal static void GushWave(CharacterBody body, Vector3 direction)
        {
            if (!Ready(body) || _quadMesh == null)
                return;
            // Unlike Arc, the vertical part of the aim is kept so the wave can travel up or down.
            var forward = AimDirection(direction, body.transform.forward);
            // UpVector swaps the up hint when the aim is nearly vertical, where Vector3.up would
            // be almost parallel to forward and LookRotation would have no stable roll.
            var rotation = Quaternion.LookRotation(forward, UpVector(forward));
            var cfg = TidehunterPlugin.Cfg;
            // Width has a floor of 3 and length a floor of 6, whatever the config holds.
            float width = Mathf.Max(3f, cfg.GushWidth.Value);
            float length = Mathf.Max(6f, cfg.GushLength.Value);
            if (cfg.HealthRadiusAppliesToGush.Value)
            {
                // The health bonus widens the wave once and lengthens it twice: a bonus of 2 turns
                // width 6 and length 20 into 8 and 24.
                float bonus = TidehunterScaling.BonusRadius(body);
                width += bonus;
                length += bonus * 2f;
            }
            var start = body.corePosition + forward * 0.8f;
            // Used as the life of the wave pieces: length 24 gives 1.0, length 6 gives 0.25 raised
            // to 0.6, and length 60 gives 2.5 capped at 2.1.
            float opening = Mathf.Clamp(length / 24f, 0.6f, 2.1f);
            for (int stage = 0; stage < 3; stage++)
            {
                // Each of the three stages is narrower and shorter: width 10 gives 10, 8.4 and
                // 6.8, depth gives 2.3, 1.978 and 1.656, and travel drops 5% per stage.
                float stageWidth = width * (1f - stage * 0.16f);
                float stageLength = 2.3f * (1f - stage * 0.14f);
                var stageCenter = start;
                for (int face = 0; face < 2; face++)
                {
                    var faceRotation = rotation * Quaternion.Euler(0f, face * 70f, 0f);
                    Spawn(TidehunterMeshVfx.Shape.Wave, _quadMesh, _water, body,
                        stageCenter, faceRotation, opening + stage * 0.08f,
                        stageWidth, stageLength, 0f, length * (1f - stage * 0.05f), forward,
                        stage * 0.07f + face * 0.015f);
                }
                // The foam layer sits slightly above the water along the wave's own up axis and is
                // 80% as wide.
                Spawn(TidehunterMeshVfx.Shape.Wave, _quadMesh, _foam, body,
                    stageCenter + rotation * Vector3.up * 0.35f, rotation,
                    opening + stage * 0.08f, stageWidth * 0.8f, stageLength * 0.75f, 0f,
                    length * (1f - stage * 0.05f), forward, stage * 0.07f);
            }
            // forward is normalized, so this draws the ground trail only when the aim is within 30
            // degrees of horizontal.
            if (Mathf.Abs(forward.y) < 0.5f)
            {
                var flat = Flatten(forward, body.transform.forward);
                Spawn(TidehunterMeshVfx.Shape.Trail, _ringMesh, _ringSoft, body,
                    body.transform.position + flat * 0.8f + Vector3.up * 0.03f,
                    Quaternion.LookRotation(flat, Vector3.up), opening * 1.35f,
                    width * 0.55f, 1f, 1f, length * 0.95f, flat);
            }
            // Droplets burst 40% of the way along the wave's path.
            SpawnDroplets(body, start + forward * (length * 0.4f), 16, width * 0.4f, 1.2f);
            // The face sprite and the impact sound share the end point and the same delay, so they
            // line up: opening 1.0 gives a delay of 0.7, capped at 1.2.
            Spawn(TidehunterMeshVfx.Shape.Sprite, _quadMesh, _face, body, start + forward * length,
                Quaternion.identity, 0.55f, width * 0.75f, width * 0.75f, 0f, 0f, Vector3.up,
                Mathf.Min(opening * 0.7f, 1.2f));
            TidehunterAudio.PlayDelayed(GushImpactSound, start + forward * length, Mathf.Min(opening * 0.7f, 1.2f),
                0.9f, TidehunterAudio.Channel.Skill);
        }

        /// <summary>
        /// Radius has a floor of 3; when health scaling is on, TidehunterScaling.Radius derives the
        /// final radius from that base.
        /// </summary>
        internal static void AnchorRing(CharacterBody body)
        {
            if (!Ready(body) || _ringMesh == null)
                return;
            var cfg = TidehunterPlugin.Cfg;
            float radius = Mathf.Max(3f, cfg.AnchorRadius.Value);
            if (cfg.HealthRadiusAppliesToAnchor.Value)
                radius = TidehunterScaling.Radius(body, radius);
            // The rings are lifted slightly above the feet, the second ring a little higher still,
            // so they are not drawn at exactly the same height as the ground or each other.
            var at = body.transform.position + Vector3.up * 0.06f;
            SpawnGroundRing(body, at, radius, 0.62f, _ring, 1f);
            SpawnGroundRing(body, at + Vector3.up * 0.02f, radius * 0.92f, 0.5f, _ringSoft, 0.7f, 0.05f);
            Spawn(TidehunterMeshVfx.Shape.Sprite, _quadMesh, _splash, body, at, Quaternion.identity,
                0.42f, radius * 0.45f, radius * 0.45f, 0f, 0f, Vector3.up);
            SpawnDroplets(body, body.transform.position + Vector3.up * 0.35f, 18, radius * 0.3f, 1.25f);
        }

        /// <summary>
        /// Ravage places 14 tentacles with splashes around the body, then two ground rings and a
        /// burst of droplets.
        /// </summary>
        internal static void Ravage(CharacterBody body)
        {
            if (!Ready(body) || _tentacleMesh == null)
                return;
            var cfg = TidehunterPlugin.Cfg;
            // Radius has a floor of 5 before any health scaling.
            float radius = Mathf.Max(5f, cfg.RavageRadius.Value);
            if (cfg.HealthRadiusAppliesToRavage.Value)
                radius = TidehunterScaling.Radius(body, radius);
            var center = body.transform.position;
            const int strikeCount = 14;
            for (int index = 0; index < strikeCount; index++)
            {
                // The step divides the circle by 13, so index 13 ends up at the same angle as
                // index 0; index 0 is kept near the centre by its fixed range of 0.35.
                float angle = index * (Mathf.PI * 2f / (strikeCount - 1));
                // Other indices cycle their distance through 15%, 34%, 53% and 72% of the radius
                // by index % 4; radius 10 puts index 5 at 3.4.
                float range = index == 0 ? 0.35f : radius * Mathf.Lerp(0.15f, 0.72f, (index % 4) / 3f);
                var ground = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * range;
                // The base is pushed 0.15 below the body's feet so each tentacle grows out of the
                // ground.
                ground.y = body.transform.position.y - 0.15f;
                // The centre tentacle is longest (5.4); the rest are 3.3, each scaled between 0.85
                // and 1.25 by index % 3.
                float reach = (index == 0 ? 5.4f : 3.3f) * Mathf.Lerp(0.85f, 1.25f, (index % 3) / 2f);
                // Random tilt of up to 7 degrees and yaw jitter of up to 30 degrees around each
                // angle keep the tentacles from looking uniform.
                var rotation = Quaternion.Euler(Random.Range(-7f, 7f), angle * Mathf.Rad2Deg + Random.Range(-30f, 30f),
                    Random.Range(-7f, 7f));
                // Tentacle and splash share the delay from index % 4 (0 to 0.18), so each splash
                // appears with its tentacle.
                Spawn(TidehunterMeshVfx.Shape.Tentacle, _tentacleMesh, _tentacle, body, ground, rotation,
                    1.45f + (index % 3) * 0.18f, reach * 0.22f, reach, 0f, 0f, Vector3.up, (index % 4) * 0.06f);
                Spawn(TidehunterMeshVfx.Shape.Sprite, _quadMesh, _splash, body, ground + Vector3.up * 0.2f,
                    Quaternion.identity, 0.4f, reach * 0.3f, reach * 0.3f, 0f, 0f, Vector3.up, (index % 4) * 0.06f);
            }
            SpawnGroundRing(body, center + Vector3.up * 0.05f, radius * 0.92f, 0.7f, _ring, 1f);
            SpawnGroundRing(body, center + Vector3.up * 0.07f, radius * 0.55f, 0.55f, _ringSoft, 0.8f, 0.08f);
            SpawnDroplets(body, center + Vector3.up * 0.4f, 24, radius * 0.5f, 1.35f);
        }

        /// <summary>
        /// Passes the ring radius through Spawn's radius argument with width 1 and heightScale as
        /// the height; nothing spawns without a material or the disc mesh.
        /// </summary>
        private static void SpawnGroundRing(CharacterBody body, Vector3 position, float radius, float life, Material material, float heightScale, float delay = 0f)
        {
            if (!material || _ringMesh == null)
                return;
            Spawn(TidehunterMeshVfx.Shape.Ring, _ringMesh, material, body, position, Quaternion.identity,
                life, 1f, heightScale, radius, 0f, body.transform.forward, delay);
        }

        /// <summary>
        /// _water is required even by effects that never use it, so a missing shader disables every
        /// effect at once.
        /// </summary>
        private static bool Ready(CharacterBody body)
        {
            return body != null && _ready && _water != null;
        }

        /// <summary>
        /// Each droplet gets a random direction in the horizontal plane, a start point within
        /// spread of the centre and a velocity of 1.5 to 4.4 outward plus 3.4 to 7.8 upward, all
        /// multiplied by scale.
        /// </summary>
        private static void SpawnDroplets(CharacterBody body, Vector3 center, int count, float spread, float scale)
        {
            if (_quadMesh == null || _droplet == null)
                return;
            for (int index = 0; index < count; index++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var position = center + outward * Random.Range(0f, spread);
                var velocity = outward * Random.Range(1.5f, 4.4f) * scale + Vector3.up * Random.Range(3.4f, 7.8f) * scale;
                // The droplet quad is turned to face along its launch velocity.
                var rotation = Quaternion.LookRotation(velocity.normalized, Vector3.up);
                Spawn(TidehunterMeshVfx.Shape.Droplet, _quadMesh, _droplet, body, position, rotation,
                    0.85f, 0.34f * scale, 0.34f * scale, 0f, 0f, Vector3.up, Random.Range(0f, 0.1f), velocity);
            }
        }

        /// <summary>
        /// Builds one new GameObject per effect piece, with a mesh filter, an unshadowed renderer
        /// and a TidehunterMeshVfx configured with all the timing and size arguments.
        /// </summary>
        private static void Spawn(TidehunterMeshVfx.Shape shape, Mesh mesh, Material material, CharacterBody body,
            Vector3 position, Quaternion rotation, float life, float width, float height, float radius,
            float travel, Vector3 direction, float delay = 0f, Vector3 velocity = default)
        {
            if (mesh == null || !material)
                return;
            try
            {
                var root = new GameObject("Tidehunter" + shape + "FX");
                root.transform.SetPositionAndRotation(position, rotation);
                // Scale starts at zero so the object draws nothing when it is created; the size
                // arguments go to the TidehunterMeshVfx component instead.
                root.transform.localScale = Vector3.zero;
                var filter = root.AddComponent<MeshFilter>();
                // The shared mesh and material are assigned, so no per-object copies are made.
                filter.sharedMesh = mesh;
                var renderer = root.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                var vfx = root.AddComponent<TidehunterMeshVfx>();
                vfx.Configure(shape, life, width, height, radius, travel, direction, position, delay, velocity, rotation);
            }
            catch (System.Exception error)
            {
                // A failed spawn only drops that one piece; the calling effect continues with the
                // rest.
                TidehunterPlugin.Log.LogWarning("Tidehunter FX spawn failed: " + error.Message);
            }
        }

        /// <summary>
        /// Removes the vertical part of direction; if almost nothing is left, the flattened
        /// fallback is used, and if that is empty too, world forward.
        /// </summary>
        private static Vector3 Flatten(Vector3 direction, Vector3 fallback)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = fallback;
                direction.y = 0f;
            }
            return direction.sqrMagnitude < 0.001f ? Vector3.forward : direction.normalized;
        }

        /// <summary>
        /// Same near-zero fallbacks as Flatten, but the vertical part is kept.
        /// </summary>
        private static Vector3 AimDirection(Vector3 direction, Vector3 fallback)
        {
            if (direction.sqrMagnitude < 0.001f)
                direction = fallback;
            return direction.sqrMagnitude < 0.001f ? Vector3.forward : direction.normalized;
        }

        private static Vector3 UpVector(Vector3 forward)
        {
            // 0.985 means within about 10 degrees of straight up or down.
            return Mathf.Abs(forward.y) > 0.985f ? Vector3.forward : Vector3.up;
        }

        /// <summary>
        /// A unit-wide quad standing in the XY plane with its pivot at the middle of the bottom
        /// edge, so height grows upward from the spawn point.
        /// </summary>
        private static Mesh BuildQuadMesh()
        {
            var vertices = new System.Collections.Generic.List<Vector3>();
            vertices.Add(new Vector3(-0.5f, 0f, 0f));
            vertices.Add(new Vector3(0.5f, 0f, 0f));
            vertices.Add(new Vector3(-0.5f, 1f, 0f));
            vertices.Add(new Vector3(0.5f, 1f, 0f));
            var uvs = new System.Collections.Generic.List<Vector2>
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
            };
            var triangles = new System.Collections.Generic.List<int> { 0, 3, 1, 0, 2, 3 };
            return Finish(vertices, uvs, triangles, "TidehunterQuadFX");
        }

        /// <summary>
        /// A radius-1 disc in the XZ plane: one centre vertex plus 49 rim vertices, the last
        /// repeating the first to close the fan, giving 48 triangles; UVs map the disc into the
        /// texture square.
        /// </summary>
        private static Mesh BuildDiscMesh()
        {
            const int seg = 48;
            var vertices = new System.Collections.Generic.List<Vector3>(seg + 2);
            var uvs = new System.Collections.Generic.List<Vector2>(seg + 2);
            var triangles = new System.Collections.Generic.List<int>(seg * 3);
            vertices.Add(new Vector3(0f, 0f, 0f));
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int index = 0; index <= seg; index++)
            {
                float angle = index / (float)seg * Mathf.PI * 2f;
                float x = Mathf.Cos(angle);
                float z = Mathf.Sin(angle);
                vertices.Add(new Vector3(x, 0f, z));
                uvs.Add(new Vector2(x * 0.5f + 0.5f, z * 0.5f + 0.5f));
            }
            for (int index = 1; index <= seg; index++)
            {
                triangles.Add(0);
                triangles.Add(index + 1);
                triangles.Add(index);
            }
            return Finish(vertices, uvs, triangles, "TidehunterRingFX");
        }

        /// <summary>
        /// A tapering tube from y 0 to y 1: 21 rings of 15 vertices follow a curved axis, and the
        /// last vertex of each ring repeats the first with u = 1 so the texture wraps without a
        /// seam.
        /// </summary>
        private static Mesh BuildTentacleMesh()
        {
            var vertices = new System.Collections.Generic.List<Vector3>((20 + 1) * (14 + 1));
            var uvs = new System.Collections.Generic.List<Vector2>((20 + 1) * (14 + 1));
            var triangles = new System.Collections.Generic.List<int>(20 * 14 * 6);
            for (int ring = 0; ring <= 20; ring++)
            {
                float t = ring / 20f;
                // The sway bends the axis sideways in x, with 30% of that in z; the t squared term
                // pulls the tip back.
                float sway = Mathf.Sin(t * Mathf.PI * 1.15f) * 0.3f - t * t * 0.26f;
                // The next point 0.01 further along gives the local axis direction by finite
                // difference.
                float swayNext = Mathf.Sin((t + 0.01f) * Mathf.PI * 1.15f) * 0.3f - (t + 0.01f) * (t + 0.01f) * 0.26f;
                var axisPoint = new Vector3(sway, t, sway * 0.3f);
                var axisDir = (new Vector3(swayNext, t + 0.01f, swayNext * 0.3f) - axisPoint).normalized;
                var reference = Vector3.forward;
                var normal = Vector3.Cross(axisDir, reference).normalized;
                // Guards against a zero cross product if the axis ever lines up with
                // Vector3.forward.
                if (normal.sqrMagnitude < 0.001f)
                    normal = Vector3.right;
                // Radius shrinks from 1 toward 0.05 along t^0.72, so it narrows quickly near the
                // base.
                float radius = Mathf.Lerp(1f, 0.05f, Mathf.Pow(t, 0.72f));
                // The last 10% pinches to a point: t 0.95 halves the radius and t 1 makes it 0.
                if (t > 0.9f)
                    radius *= Mathf.Max(0f, (1f - t) / 0.1f);
                // Adds a swell of up to 14% that rises and falls along the length.
                float bulge = 1f + 0.14f * Mathf.Sin(t * Mathf.PI * 2.4f);
                for (int side = 0; side <= 14; side++)
                {
                    float phase = side / 14f;
                    float angle = phase * Mathf.PI * 2f;
                    var offset = (reference * Mathf.Cos(angle) + normal * Mathf.Sin(angle)) * radius * bulge;
                    vertices.Add(axisPoint + offset);
                    uvs.Add(new Vector2(phase, t));
                }
            }
            // 14 sides plus the repeated seam vertex.
            int perRing = 15;
            for (int segment = 0; segment < 20; segment++)
            {
                for (int side = 0; side < 14; side++)
                {
                    // Corners a and b on one ring and c and d on the next form each quad as two
                    // triangles, 560 triangles in all.
                    int a = segment * perRing + side;
                    int b = segment * perRing + side + 1;
                    int c = (segment + 1) * perRing + side;
                    int d = (segment + 1) * perRing + side + 1;
                    triangles.Add(a);
                    triangles.Add(c);
                    triangles.Add(b);
                    triangles.Add(b);
                    triangles.Add(c);
                    triangles.Add(d);
                }
            }
            return Finish(vertices, uvs, triangles, "TidehunterTentacleFX");
        }

        /// <summary>
        /// Normals come from the triangles and bounds from the vertices; 32-bit indices are
        /// switched on only above 65535 vertices, and the largest mesh here has 315.
        /// </summary>
        private static Mesh Finish(System.Collections.Generic.List<Vector3> vertices, System.Collections.Generic.List<Vector2> uvs,
            System.Collections.Generic.List<int> triangles, string name)
        {
            var mesh = new Mesh();
            mesh.name = name;
            if (vertices.Count > 65535)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
