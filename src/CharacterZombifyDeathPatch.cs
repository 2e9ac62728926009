/*
 * Runs before a character finishes zombifying. On the owning client only, it drops any attached
 * belt item half a unit above the last living position, or above the body centre when that
 * position is zero.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MivaRo.ScoutUtilityBelt;

[HarmonyPatch(typeof(Character), "FinishZombifying")]
public static class CharacterZombifyDeathPatch
{
    [HarmonyPrefix]
    private static void Prefix(Character __instance)
    {
        if (__instance == null || !__instance.photonView.IsMine)
            return;

        var beltCtrl = __instance.GetComponent<ScoutUtilityBeltController>();
        if (beltCtrl == null || beltCtrl.AttachedItem == null)
            return;

        var dropPos = __instance.LastLivingPosition;
        if (dropPos == Vector3.zero)
            dropPos = __instance.Center;

        beltCtrl.RequestDropAttachedItemOnDeath(dropPos + Vector3.up * 0.5f);
    }
}
