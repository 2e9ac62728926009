/*
 * Before a character enters dead mode, only the owning client asks its belt to drop the attached
 * item. The drop point is half a unit above the last living position, or above the body centre
 * when that position is zero.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MivaRo.ScoutUtilityBelt;

[HarmonyPatch(typeof(Character), "GoDeadMode")]
public static class CharacterDeathPatch
{
    [HarmonyPrefix]
    private static void Prefix(Character __instance)
    {
        DropBeltItem(__instance);
    }

    private static void DropBeltItem(Character character)
    {
        if (character == null || !character.photonView.IsMine)
            return;

        var beltCtrl = character.GetComponent<ScoutUtilityBeltController>();
        if (beltCtrl == null || beltCtrl.AttachedItem == null)
            return;

        var dropPos = character.LastLivingPosition;
        if (dropPos == Vector3.zero)
            dropPos = character.Center;

        beltCtrl.RequestDropAttachedItemOnDeath(dropPos + Vector3.up * 0.5f);
    }
}
