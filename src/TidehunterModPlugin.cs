/*
 * Builds and registers a new survivor from a clone of Commando's body, and supplies the combat and
 * damage rules its skills use. Awake binds the config, applies this assembly's Harmony patches,
 * creates buffs, clones the body and writes config stats onto it. It then passes the prefab to the
 * model, skin, skill, relic and token builders and registers everything through R2API's
 * ContentAddition. The config and logger are static, so the combat helpers and the damage prefix
 * read them after Awake has run. The combat helpers find targets through physics overlaps on the
 * server, and every hit they deal also passes through the damage prefix.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using BepInEx.Logging;
using R2API;
using UnityEngine.AddressableAssets;

namespace TidehunterMod
{
    /// <summary>
    /// The plug-in that the loader creates. Awake binds the config, patches the game and builds and registers the
    /// survivor from a copy of the Commando body.
    /// </summary>
    [BepInPlugin(Guid, "Tidehunter", "1.0.0")]
    public sealed class TidehunterPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin identifier and the Harmony instance identifier.
        /// </summary>
        internal const string Guid = "com.tidehuntermod.tidehunter";
        private const string CommandoBodyKey = "RoR2/Base/Commando/CommandoBody.prefab";

        /// <summary>
        /// Stays null until Awake assigns it, so the damage prefix checks for null before reading
        /// it.
        /// </summary>
        internal static TidehunterConfig Cfg { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            Cfg = new TidehunterConfig(Config);
            Log.LogInfo("Tidehunter config bound: " + Config.ConfigFilePath);
            // PatchAll applies every Harmony-attributed class in this assembly, including
            // TidehunterDamagePatch; Cfg is already assigned by this point.
            new Harmony(Guid).PatchAll(typeof(TidehunterPlugin).Assembly);
            TidehunterAssets.Load();
            // Must run before the AddBuffDef calls at the end of Awake, which read GushDebuff and
            // SpeedBuff.
            TidehunterBuffs.Create();

            // WaitForCompletion blocks until the asset is loaded, so the code below can use it at
            // once.
            GameObject commando = Addressables.LoadAssetAsync<GameObject>(CommandoBodyKey).WaitForCompletion();
            // Unity's boolean conversion treats null and destroyed objects alike; on failure
            // nothing is registered, but the config, patches, assets and buffs set up above
            // remain.
            if (!commando)
            {
                Log.LogError("The Commando body could not be loaded; Tidehunter was not registered.");
                return;
            }

            // The true argument has R2API register the clone for networking; the edits below touch
            // the clone and leave the Commando asset unchanged.
            GameObject prefab = commando.InstantiateClone("TidehunterBody", true);
            CharacterBody body = prefab.GetComponent<CharacterBody>();
            body.baseNameToken = "TIDEHUNTER_NAME";
            body.subtitleNameToken = "TIDEHUNTER_SUBTITLE";
            body.portraitIcon = TidehunterAssets.Portrait;
            // Each Value is read only here, so later edits to these six entries do not reach the
            // prefab until the next launch.
            body.baseMaxHealth = Cfg.BaseHealth.Value;
            body.levelMaxHealth = Cfg.LevelHealth.Value;
            body.baseDamage = Cfg.BaseDamage.Value;
            body.levelDamage = Cfg.LevelDamage.Value;
            body.baseArmor = Cfg.BaseArmor.Value;
            body.baseMoveSpeed = Cfg.BaseMoveSpeed.Value;
            // The damage prefix looks for this component to decide whether a body receives the
            // passive damage reduction.
            prefab.AddComponent<TidehunterBodyController>();

            // Skins are installed only when Install returns true; otherwise no skins are added
            // here.
            if (TidehunterModelLoader.Install(prefab)) InstallSkins(prefab);
            TidehunterSkills.Build(prefab);
            TidehunterRelics.Build(prefab);
            TidehunterTokens.Init();

            // Passing true lets the search include inactive children.
            CharacterModel model = prefab.GetComponentInChildren<CharacterModel>(true);
            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = "Tidehunter";
            survivor.bodyPrefab = prefab;
            // Uses a non-networked clone of the model object as the lobby display, or the whole
            // body prefab when no CharacterModel was found.
            survivor.displayPrefab = model ? model.gameObject.InstantiateClone("TidehunterDisplay", false) : prefab;
            survivor.displayNameToken = "TIDEHUNTER_NAME";
            survivor.descriptionToken = "TIDEHUNTER_DESCRIPTION";
            survivor.outroFlavorToken = "TIDEHUNTER_OUTRO_FLAVOR";
            survivor.mainEndingEscapeFailureFlavorToken = "TIDEHUNTER_OUTRO_FAILURE";
            survivor.desiredSortPosition = 100f;

            ContentAddition.AddBody(prefab);
            ContentAddition.AddSurvivorDef(survivor);
            foreach (var skillDef in TidehunterSkills.SkillDefs) ContentAddition.AddSkillDef(skillDef);
            foreach (var family in TidehunterSkills.SkillFamilies) ContentAddition.AddSkillFamily(family);
            // The out value is discarded; each state type is added whatever that result is.
            foreach (var stateType in TidehunterSkills.EntityStateTypes) ContentAddition.AddEntityState(stateType, out _);
            ContentAddition.AddBuffDef(TidehunterBuffs.GushDebuff);
            ContentAddition.AddBuffDef(TidehunterBuffs.SpeedBuff);
            // The effects load their shaders inside the coroutine, so the load above is not held up by them.
            StartCoroutine(TidehunterFx.Build());
            Log.LogInfo("Tidehunter survivor registered.");
        }

        /// <summary>
        /// Install removes Commando's skin controller, so the model gets a new one with the default skin and,
        /// where the arcana model could be grafted, the arcana skin.
        /// </summary>
        private static void InstallSkins(GameObject prefab)
        {
            // The model's current baseRendererInfos become the default skin's renderers, so the
            // default skin shows the model as it already is.
            CharacterModel model = prefab.GetComponentInChildren<CharacterModel>(true);
            SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "TidehunterDefaultSkin";
            defaultSkin.nameToken = "TIDEHUNTER_SKIN_DEFAULT";
            defaultSkin.icon = TidehunterAssets.PassiveIcon;
            defaultSkin.rootObject = model.gameObject;
            // Empty baseSkins and meshReplacements mean the default skin layers nothing over the
            // model and swaps no meshes.
            defaultSkin.baseSkins = new SkinDef[0];
            defaultSkin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            defaultSkin.skinDefParams.rendererInfos = model.baseRendererInfos;
            defaultSkin.skinDefParams.meshReplacements = new SkinDefParams.MeshReplacement[0];

            var skins = new List<SkinDef> { defaultSkin };
            // Find returns null when no child carries RigName, and BuildArcanaSkin receives that
            // value as it is.
            SkinDef arcana = TidehunterModelLoader.BuildArcanaSkin(model.gameObject, model, model.transform.Find(TidehunterModelLoader.RigName));
            // A null or destroyed result is skipped, so the list ends up with one or two skins.
            if (arcana) skins.Add(arcana);
            // The default skin stays first, at index 0 of the controller's array.
            model.gameObject.AddComponent<ModelSkinController>().skins = skins.ToArray();
            Log.LogInfo("Tidehunter skins installed: " + skins.Count + " (arcana: " + TidehunterModelLoader.LastSkinSummary + ").");
        }
    }

    /// <summary>
    /// Holds the ConfigEntry handles for every tunable; code that reads .Value at use time sees
    /// live changes, unlike the body stats copied in Awake.
    /// </summary>
    internal sealed class TidehunterConfig
    {
        public readonly ConfigEntry<float> BaseHealth, LevelHealth;
        public readonly ConfigEntry<float> BaseDamage, LevelDamage;
        public readonly ConfigEntry<float> BaseArmor, BaseMoveSpeed;
        public readonly ConfigEntry<float> PassiveDamageReduction, PassiveThreshold;
        public readonly ConfigEntry<float> PassiveSpeedBonus, PassiveSpeedDuration, PassiveHealthPerKill;
        public readonly ConfigEntry<float> PrimaryCoefficient, PrimaryRange, PrimaryAngle, PrimaryCooldown;
        public readonly ConfigEntry<float> GushCoefficient, GushWidth, GushLength, GushCooldown, GushSlow, GushDamageAmp, GushDebuffDuration;
        public readonly ConfigEntry<float> AnchorCoefficient, AnchorRadius, AnchorCooldown;
        public readonly ConfigEntry<float> RavageCoefficient, RavageRadius, RavageCooldown, RavageStun;
        public readonly ConfigEntry<float> BootsMoveSpeed, BootsArmor, HeartKillHealthMultiplier, HeartRegenFraction;
        public readonly ConfigEntry<float> SoundVolume, SoundPrimaryVolume, SoundSkillVolume, SoundPassiveVolume, SoundMaxDistance;
        public readonly ConfigEntry<float> HealthPerRadiusStep, RadiusPerStep;
        public readonly ConfigEntry<bool> HealthRadiusAppliesToPrimary, HealthRadiusAppliesToGush, HealthRadiusAppliesToAnchor, HealthRadiusAppliesToRavage;

        public TidehunterConfig(ConfigFile cfg)
        {
            // Each Bind takes a section, a key, a default and a description; a value already saved
            // in the config file takes precedence over the default.
            BaseHealth = cfg.Bind("Body", "BaseHealth", 180f, "Базовое здоровье Тайдхантера.");
            LevelHealth = cfg.Bind("Body", "LevelHealth", 54f, "Прирост здоровья за уровень.");
            BaseDamage = cfg.Bind("Body", "BaseDamage", 14f, "Базовый урон.");
            LevelDamage = cfg.Bind("Body", "LevelDamage", 2.8f, "Прирост урона за уровень.");
            BaseArmor = cfg.Bind("Body", "BaseArmor", 10f, "Базовая броня.");
            BaseMoveSpeed = cfg.Bind("Body", "BaseMoveSpeed", 7f, "Базовая скорость передвижения.");

            // Fractions are used as multipliers by the damage prefix, for example 0.15 becomes a
            // factor of 1 - 0.15 = 0.85.
            PassiveDamageReduction = cfg.Bind("Passive.KrakenShell", "DamageReduction", 0.15f, "Доля снижения входящего урона (0.15 = -15%).");
            PassiveThreshold = cfg.Bind("Passive.KrakenShell", "CleanseThreshold", 0.10f, "Доля максимального здоровья, после накопления которой снимаются дебаффы (0.10 = 10%).");
            PassiveSpeedBonus = cfg.Bind("Passive.KrakenShell", "SpeedBonus", 0.20f, "Прибавка к скорости передвижения после очистки (0.20 = +20%).");
            PassiveSpeedDuration = cfg.Bind("Passive.KrakenShell", "SpeedDuration", 10f, "Длительность прибавки к скорости, сек.");
            PassiveHealthPerKill = cfg.Bind("Passive.KrakenShell", "MaxHealthPerKill", 5f, "Сколько максимального здоровья даёт каждое убийство.");

            PrimaryCoefficient = cfg.Bind("Skills.Primary", "DamageCoefficient", 3.5f, "Урон ЛКМ в долях базового урона (3.5 = 350%).");
            PrimaryRange = cfg.Bind("Skills.Primary", "Range", 6f, "Радиус взмаха, м.");
            PrimaryAngle = cfg.Bind("Skills.Primary", "Angle", 110f, "Угол конуса взмаха, градусы.");
            PrimaryCooldown = cfg.Bind("Skills.Primary", "Cooldown", 0.45f, "Перезарядка между взмахами, сек.");

            GushCoefficient = cfg.Bind("Skills.Gush", "DamageCoefficient", 7f, "Урон ПКМ в долях базового урона (7 = 700%).");
            GushWidth = cfg.Bind("Skills.Gush", "Width", 8f, "Ширина волны, м.");
            GushLength = cfg.Bind("Skills.Gush", "Length", 60f, "Дальность волны, м.");
            GushCooldown = cfg.Bind("Skills.Gush", "Cooldown", 7f, "Перезарядка, сек.");
            GushSlow = cfg.Bind("Skills.Gush", "Slow", 0.35f, "Замедление цели (0.35 = -35% скорости).");
            // The damage prefix applies this as a factor of 1 + 0.25 = 1.25 on targets carrying
            // the Gush debuff.
            GushDamageAmp = cfg.Bind("Skills.Gush", "DamageAmp", 0.25f, "Повышение получаемого целью урона (0.25 = +25%).");
            GushDebuffDuration = cfg.Bind("Skills.Gush", "DebuffDuration", 4f, "Длительность замедления и уязвимости, сек.");

            AnchorCoefficient = cfg.Bind("Skills.AnchorSmash", "DamageCoefficient", 10f, "Урон Shift в долях базового урона (10 = 1000%).");
            AnchorRadius = cfg.Bind("Skills.AnchorSmash", "Radius", 15f, "Радиус удара, м.");
            AnchorCooldown = cfg.Bind("Skills.AnchorSmash", "Cooldown", 10f, "Перезарядка, сек.");

            RavageCoefficient = cfg.Bind("Skills.Ravage", "DamageCoefficient", 20f, "Урон R в долях базового урона (20 = 2000%).");
            RavageRadius = cfg.Bind("Skills.Ravage", "Radius", 30f, "Радиус, м.");
            RavageCooldown = cfg.Bind("Skills.Ravage", "Cooldown", 20f, "Перезарядка, сек.");
            RavageStun = cfg.Bind("Skills.Ravage", "StunDuration", 2.5f, "Длительность стана, сек.");

            // Entries with an AcceptableValueRange are clamped by BepInEx; entries bound with a
            // plain string description accept any float from the file.
            BootsMoveSpeed = cfg.Bind("Relics.PhaseBoots", "MoveSpeedBonus", 0.50f,
                new ConfigDescription("Прибавка к скорости передвижения от Phase Boots (0.50 = +50%).", new AcceptableValueRange<float>(0f, 3f)));
            BootsArmor = cfg.Bind("Relics.PhaseBoots", "ArmorBonus", 10f, "Прибавка к броне от Phase Boots.");
            HeartKillHealthMultiplier = cfg.Bind("Relics.HeartOfTarrasque", "KillHealthMultiplier", 2f,
                new ConfigDescription("Во сколько раз Heart of Tarrasque усиливает прирост здоровья за убийство.", new AcceptableValueRange<float>(1f, 10f)));
            HeartRegenFraction = cfg.Bind("Relics.HeartOfTarrasque", "RegenPercentOfMaxHealth", 0.03f,
                new ConfigDescription("Доля максимального здоровья, восстанавливаемая в секунду (0.03 = 3%).", new AcceptableValueRange<float>(0f, 0.5f)));

            SoundVolume = cfg.Bind("Audio", "EffectVolume", 0.45f,
                new ConfigDescription("Общая громкость всех звуков Тайдхантера. 0 — выключено, 1 — оригинальная громкость Dota.", new AcceptableValueRange<float>(0f, 1f)));
            SoundPrimaryVolume = cfg.Bind("Audio", "PrimaryVolume", 0.80f,
                new ConfigDescription("Множитель громкости звуков ЛКМ (звучит чаще всего).", new AcceptableValueRange<float>(0f, 1f)));
            SoundSkillVolume = cfg.Bind("Audio", "SkillVolume", 1.00f,
                new ConfigDescription("Множитель громкости звуков умений: Gush, Anchor Smash, Ravage.", new AcceptableValueRange<float>(0f, 1f)));
            SoundPassiveVolume = cfg.Bind("Audio", "PassiveVolume", 0.70f,
                new ConfigDescription("Множитель громкости звука панциря Кракена.", new AcceptableValueRange<float>(0f, 1f)));
            SoundMaxDistance = cfg.Bind("Audio", "MaxDistance", 65f,
                new ConfigDescription("Расстояние в метрах, дальше которого звуки умений почти не слышны.", new AcceptableValueRange<float>(10f, 200f)));

            // With the defaults given in these descriptions, each 100 points of maximum health
            // counts as one step worth 1 metre.
            HealthPerRadiusStep = cfg.Bind("Scaling.HealthToRadius", "HealthPerStep", 100f,
                new ConfigDescription("Сколько максимального здоровья даёт одну прибавку к радиусам умений (100 = за каждые 100 HP).", new AcceptableValueRange<float>(10f, 10000f)));
            RadiusPerStep = cfg.Bind("Scaling.HealthToRadius", "RadiusPerStep", 1f,
                new ConfigDescription("Сколько метров радиуса добавляет каждая ступень (1 = +1 м за каждые 100 HP).", new AcceptableValueRange<float>(0f, 10f)));
            HealthRadiusAppliesToPrimary = cfg.Bind("Scaling.HealthToRadius", "AffectsPrimary", true, "Учитывать прибавку в ЛКМ (Разрез).");
            HealthRadiusAppliesToGush = cfg.Bind("Scaling.HealthToRadius", "AffectsGush", true, "Учитывать прибавку в ПКМ (Поток): увеличивает ширину и длину волны.");
            HealthRadiusAppliesToAnchor = cfg.Bind("Scaling.HealthToRadius", "AffectsAnchorSmash", true, "Учитывать прибавку в Shift (Удар якорем).");
            HealthRadiusAppliesToRavage = cfg.Bind("Scaling.HealthToRadius", "AffectsRavage", true, "Учитывать прибавку в R (Разрушение).");
        }
    }

    /// <summary>
    /// Server-side hit resolution for three shapes: a flat cone, an oriented box and a sphere. Each
    /// call rolls crit once and damages each target at most once.
    /// </summary>
    internal static class TidehunterCombat
    {
        internal static void Cone(CharacterBody owner, Vector3 aimDirection, float radius, float angleDegrees, float coefficient, DamageSource source)
        {
            // Does nothing on clients, for a missing owner or for a dead owner, so only the server
            // applies damage.
            if (!NetworkServer.active || !owner || !owner.healthComponent.alive) return;
            Vector3 origin = owner.corePosition;
            // The vertical part of the aim is dropped, so the cone test works on the horizontal
            // plane.
            Vector3 forward = Flatten(aimDirection, owner.transform.forward);
            // A body can own several hurtbox colliders; this set keeps it from being damaged more
            // than once by one swing.
            HashSet<HealthComponent> hit = new();
            // A single crit roll covers every target of this call.
            bool crit = owner.RollCrit();
            // Collide includes trigger colliders in the query, and the entityPrecise mask limits
            // results to hurtboxes.
            foreach (Collider collider in Physics.OverlapSphere(origin, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HealthComponent health = GetHealth(collider);
                if (!IsEnemy(owner, health) || hit.Contains(health)) continue;
                // ClosestPoint returns the origin itself when the origin lies inside the collider,
                // which leaves the offset at zero.
                Vector3 point = collider.ClosestPoint(origin);
                Vector3 offset = point - origin; offset.y = 0f;
                // Offsets within 0.1 m horizontally skip the angle test and always count. Example:
                // with the default 110 degrees, the half-angle is 55, so a target 60 degrees off
                // the aim is skipped.
                if (offset.sqrMagnitude > 0.01f && Vector3.Angle(forward, offset) > angleDegrees * 0.5f) continue;
                // A target blocked by world geometry is skipped without being added to the set, so
                // another of its colliders with a clear line can still register the hit.
                if (Physics.Linecast(origin, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                hit.Add(health);
                // Example: a body damage of 14 with the default 3.5 coefficient deals 49 before
                // other modifiers.
                Hit(owner, health, point, owner.damage * coefficient, crit, source);
            }
        }

        internal static void Wave(CharacterBody owner, Vector3 aimDirection, float width, float length, float coefficient,
            DamageSource source, float debuffDuration)
        {
            if (!NetworkServer.active || !owner || !owner.healthComponent.alive) return;
            // Unlike Cone, the aim keeps its vertical part, so the wave can tilt up or down.
            Vector3 forward = AimDirection(aimDirection, owner.transform.forward);
            Vector3 origin = owner.corePosition + forward * 0.8f;
            // The box runs from the origin to length metres ahead. With the defaults, width 8 and
            // length 60 give half-extents of 4, 3 and 30, so the box is 6 m tall.
            Vector3 center = origin + forward * (length * 0.5f);
            Vector3 halfExtents = new(width * 0.5f, 3f, length * 0.5f);
            // When the aim is nearly vertical (|y| > 0.985), world forward replaces world up,
            // because LookRotation needs an up vector that is not parallel to forward.
            Quaternion orientation = Quaternion.LookRotation(forward, UpVector(forward));
            HashSet<HealthComponent> hit = new();
            bool crit = owner.RollCrit();
            foreach (Collider collider in Physics.OverlapBox(center, halfExtents, orientation, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HealthComponent health = GetHealth(collider);
                if (!IsEnemy(owner, health) || hit.Contains(health)) continue;
                Vector3 point = collider.ClosestPoint(origin);
                // No angle test is needed because the box already bounds the area; only line of
                // sight from the shifted origin is checked.
                if (Physics.Linecast(origin, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                hit.Add(health);
                Hit(owner, health, point, owner.damage * coefficient, crit, source);
                // The debuff is added after Hit whether or not that damage was rejected, and only
                // when a positive duration is given and the buff exists.
                if (debuffDuration > 0f && TidehunterBuffs.GushDebuff)
                    health.body.AddTimedBuff(TidehunterBuffs.GushDebuff, debuffDuration);
            }
        }

        internal static void Radial(CharacterBody owner, float radius, float coefficient, DamageSource source, float stunDuration)
        {
            if (!NetworkServer.active || !owner || !owner.healthComponent.alive) return;
            Vector3 origin = owner.corePosition;
            HashSet<HealthComponent> hit = new();
            bool crit = owner.RollCrit();
            foreach (Collider collider in Physics.OverlapSphere(origin, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HealthComponent health = GetHealth(collider);
                // Add returns false for a body already hit, so the duplicate check and the insert
                // happen in one step. This shape has no line-of-sight test, so walls do not block
                // it.
                if (!IsEnemy(owner, health) || !hit.Add(health)) continue;
                Vector3 point = collider.ClosestPoint(origin);
                Hit(owner, health, point, owner.damage * coefficient, crit, source);
                if (stunDuration > 0f)
                {
                    // Only targets that have a SetStateOnHurt with canBeStunned set are stunned.
                    SetStateOnHurt setStateOnHurt = health.GetComponent<SetStateOnHurt>();
                    if (setStateOnHurt && setStateOnHurt.canBeStunned) setStateOnHurt.SetStun(stunDuration);
                }
            }
        }

        private static HealthComponent GetHealth(Collider collider)
        {
            // A null collider or a collider without a HurtBox yields null, which IsEnemy then
            // rejects.
            HurtBox hurtBox = collider ? collider.GetComponent<HurtBox>() : null;
            return hurtBox ? hurtBox.healthComponent : null;
        }

        private static bool IsEnemy(CharacterBody owner, HealthComponent health)
        {
            // Dead targets, targets without a body and the owner itself are never enemies.
            if (!health || !health.alive || !health.body || health.body == owner) return false;
            TeamComponent targetTeam = health.body.teamComponent;
            TeamComponent ownerTeam = owner.teamComponent;
            // If either side lacks a TeamComponent the target is not an enemy; otherwise any
            // difference in team index counts.
            return targetTeam && ownerTeam && targetTeam.teamIndex != ownerTeam.teamIndex;
        }

        private static Vector3 Flatten(Vector3 direction, Vector3 fallback)
        {
            direction.y = 0f;
            // Example: aiming straight down leaves a zero vector, so the owner's flattened forward
            // is used instead. If that is also near zero, world forward is used.
            if (direction.sqrMagnitude < 0.001f) { direction = fallback; direction.y = 0f; }
            return direction.sqrMagnitude < 0.001f ? Vector3.forward : direction.normalized;
        }

        private static Vector3 AimDirection(Vector3 direction, Vector3 fallback)
        {
            // Falls back only on a near-zero vector; any other direction is just normalised.
            if (direction.sqrMagnitude < 0.001f) direction = fallback;
            return direction.sqrMagnitude < 0.001f ? Vector3.forward : direction.normalized;
        }

        private static Vector3 UpVector(Vector3 forward) => Mathf.Abs(forward.y) > 0.985f ? Vector3.forward : Vector3.up;

        private static void Hit(CharacterBody owner, HealthComponent health, Vector3 point, float damage, bool crit, DamageSource source)
        {
            // A proc coefficient of 1 passes full proc chance to on-hit items, and the combo
            // carries the skill's DamageSource.
            DamageInfo info = new()
            {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                position = point,
                damage = damage,
                crit = crit,
                procCoefficient = 1f,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source)
            };
            // This call also runs TidehunterDamagePatch, so targets carrying the Gush debuff take
            // the amplified amount from these hits too.
            health.TakeDamage(info);
            // When TakeDamage rejects the hit, the on-hit and on-all events are not raised, so
            // items do not proc.
            if (info.rejected) return;
            GlobalEventManager global = GlobalEventManager.instance;
            // Without a GlobalEventManager instance the damage still lands, but no hit events are
            // raised.
            if (!global) return;
            global.OnHitEnemy(info, health.gameObject);
            global.OnHitAll(info, health.gameObject);
        }
    }

    /// <summary>
    /// The prefix runs before every HealthComponent.TakeDamage call on every body, not only on
    /// Tidehunter's.
    /// </summary>
    [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage))]
    internal static class TidehunterDamagePatch
    {
        [HarmonyPrefix]
        private static void Prefix(HealthComponent __instance, ref DamageInfo __0)
        {
            // Zero or negative damage is left untouched.
            if (!__instance || __0.damage <= 0f) return;
            CharacterBody body = __instance.body;
            if (!body) return;
            TidehunterConfig cfg = TidehunterPlugin.Cfg;
            // Cfg is null until Awake binds it; in that case damage passes through unchanged.
            if (cfg == null) return;
            float mul = 1f;
            // Example: the default 0.15 reduction gives a multiplier of 0.85.
            if (body.GetComponent<TidehunterBodyController>())
                mul *= 1f - cfg.PassiveDamageReduction.Value;
            // When both factors apply they multiply: 0.85 × 1.25 = 1.0625, so 100 damage becomes
            // 106.25.
            if (TidehunterBuffs.GushDebuff && body.HasBuff(TidehunterBuffs.GushDebuff))
                mul *= 1f + cfg.GushDamageAmp.Value;
            // The damage is left alone when no factor applied.
            if (mul != 1f) __0.damage *= mul;
        }
    }
}
