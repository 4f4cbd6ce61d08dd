// The start: does the loader's and the game's part on the stand-ins. It loads the plug-in as BepInEx does,
// spawns Tidehunter and a few enemies, uses each skill in turn and prints what happened to each enemy.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

internal static class Program
{
    private static void Main()
    {
        Chainloader.LoadPlugins(typeof(TidehunterMod.TidehunterPlugin).Assembly);
        World.Step();

        SurvivorDef survivor = GameContent.survivorDefs.Single(s => s.cachedName == "Tidehunter");
        Console.WriteLine("Survivors: " + string.Join(", ", GameContent.survivorDefs.Select(s => Language.GetString(s.displayNameToken))));
        Language.currentLanguageName = "ru";
        Console.WriteLine("ru: " + Language.GetString(survivor.displayNameToken) + ", " + Language.GetString("TIDEHUNTER_SUBTITLE"));
        Language.currentLanguageName = "en";

        // The player's master, with Phase Boots in the relic slot and the arcana skin, spawns his body.
        var master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
        (master.bodyPrefab, master.teamIndex, master.loadout.skinIndex) = (survivor.bodyPrefab, TeamIndex.Player, 1);
        master.loadout.skillVariants["TidehunterRelic"] = 1;
        CharacterBody tidehunter = master.SpawnBody(Vector3.zero);
        GameObject commando = Addressables.LoadAssetAsync<GameObject>(GameContent.CommandoBodyKey).WaitForCompletion();
        var enemies = new[] { new Vector3(0f, 0f, 4f), new Vector3(0f, 0f, 12f), new Vector3(0f, 0f, -10f), new Vector3(20f, 0f, 20f), new Vector3(45f, 0f, 0f) }
            .Select(p => Stage.SpawnBody(commando, p, TeamIndex.Monster)).ToArray();
        // Level 20 monsters live through every skill, so each hit shows.
        foreach (CharacterBody enemy in enemies) enemy.level = 20f;
        World.Step();
        SkinnedMeshRenderer mesh = tidehunter.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.enabled);
        Console.WriteLine($"Tidehunter: {tidehunter.maxHealth} max health, {tidehunter.damage} damage, {tidehunter.armor} armor, "
            + $"{tidehunter.moveSpeed} move speed, relic {tidehunter.GetComponents<GenericSkill>().First(s => s.skillName == "TidehunterRelic").skillDef.skillName}, mesh {mesh.sharedMesh.name}");


        SkillLocator skills = tidehunter.skillLocator;
        foreach (GenericSkill slot in new[] { skills.primary, skills.secondary, skills.utility, skills.special })
        {
            slot.ExecuteIfReady();
            World.Run(1.2f);
            Console.WriteLine($"After {Language.GetString(slot.skillDef.skillNameToken)}:");
            foreach (CharacterBody enemy in enemies)
            {
                string buffs = string.Join(" ", enemy.activeBuffsList.Select(b => b.name));
                bool stunned = enemy.GetComponents<EntityStateMachine>().Any(m => m.state is StunState);
                Console.WriteLine($"  enemy at {enemy.transform.position} ({Vector3.Distance(enemy.transform.position, tidehunter.transform.position):0.0} m): "
                    + $"health {enemy.healthComponent.health:0.0}/{enemy.maxHealth}, buffs [{buffs}], stunned {stunned}");
            }
        }
    }
}
