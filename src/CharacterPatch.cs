/*
 * After every Character finishes Start, passes that character to Plugin.InitializeCharacter.
 */
using HarmonyLib;
using UnityEngine;

namespace MivaRo.ScoutUtilityBelt;

[HarmonyPatch(typeof(Character), "Start")]
internal static class CharacterPatch
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance) 
    {
        Plugin.InitializeCharacter(__instance);
    }
}
