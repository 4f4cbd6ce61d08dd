using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using TidehunterMod;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;

// The stand-ins keep one world and one clock for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TidehunterTests
{
    /// <summary>The loader's and the game's part, as the example does it, for the tests.</summary>
    internal static class Game
    {
        internal static readonly string ConfigFile = Path.Combine(Path.GetTempPath(), "tidehunter-tests", TidehunterPlugin.Guid + ".cfg");

        /// <summary>An empty stage and a fresh load of the plug-in, with the config file as the test left it.</summary>
        internal static void Load(bool keepConfig = false)
        {
            Paths.ConfigPath = Path.GetDirectoryName(ConfigFile);
            if (!keepConfig && File.Exists(ConfigFile)) File.Delete(ConfigFile);
            World.Clear();
            NetworkServer.active = true;
            Language.currentLanguageName = "en";
            // Each load patches the game again, as a new process would.
            new Harmony(TidehunterPlugin.Guid).UnpatchAll(TidehunterPlugin.Guid);
            Chainloader.LoadPlugins(typeof(TidehunterPlugin).Assembly);
            World.Step();
        }

        /// <summary>The body that the latest load registered.</summary>
        internal static GameObject Prefab => GameContent.survivorDefs.Last(s => s.cachedName == "Tidehunter").bodyPrefab;

        /// <summary>A player's master, whose body is Tidehunter.</summary>
        internal static CharacterMaster Master()
        {
            var master = new GameObject("TidehunterMaster").AddComponent<CharacterMaster>();
            (master.bodyPrefab, master.teamIndex) = (Prefab, TeamIndex.Player);
            return master;
        }

        internal static CharacterBody Tidehunter(Loadout loadout = null) => Spawn(Prefab, Vector3.zero, TeamIndex.Player, loadout);

        /// <summary>A Commando on the monster team with enough health to show every hit.</summary>
        internal static CharacterBody Enemy(float x, float z, float y = 0f, TeamIndex team = TeamIndex.Monster)
        {
            GameObject commando = Addressables.LoadAssetAsync<GameObject>(GameContent.CommandoBodyKey).WaitForCompletion();
            CharacterBody enemy = Spawn(commando, new Vector3(x, y, z), team, null);
            enemy.baseMaxHealth = 1000f;
            enemy.RecalculateStats();
            enemy.healthComponent.health = 1000f;
            return enemy;
        }

        private static CharacterBody Spawn(GameObject prefab, Vector3 at, TeamIndex team, Loadout loadout)
        {
            CharacterBody body = Stage.SpawnBody(prefab, at, team, loadout);
            World.Step();
            return body;
        }

        internal static float Lost(CharacterBody body) => body.maxHealth - body.healthComponent.health;

        /// <summary>Presses the skill once and lets its state play out.</summary>
        internal static bool Use(GenericSkill slot, float seconds = 1.2f)
        {
            bool started = slot.ExecuteIfReady();
            World.Run(seconds);
            return started;
        }

        internal static void Aim(CharacterBody body, Vector3 direction) => body.GetComponent<InputBankTest>().aimDirection = direction;

        internal static GenericSkill Relic(CharacterBody body) => body.GetComponents<GenericSkill>().First(s => s.skillName == TidehunterRelics.SlotName);

        internal static Loadout WithRelic(int variant)
        {
            var loadout = new Loadout();
            loadout.skillVariants[TidehunterRelics.SlotName] = variant;
            return loadout;
        }

        /// <summary>A wall on the world layer, centred at the point.</summary>
        internal static void Wall(Vector3 center, Vector3 size)
        {
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.position = center;
            wall.AddComponent<BoxCollider>().size = size;
        }

        internal static DamageInfo Hit(CharacterBody victim, float damage, CharacterBody attacker = null)
        {
            var info = new DamageInfo { damage = damage, attacker = attacker ? attacker.gameObject : null, position = victim.corePosition };
            victim.healthComponent.TakeDamage(info);
            return info;
        }

        internal static AudioSource[] Sounds(string file)
            => UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.name == "TidehunterSound_" + file).ToArray();
    }
}
