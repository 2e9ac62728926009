/*
 * Watches for the belt toggle on the local character's client and turns each press into a belt
 * action. Initialize must run first; until then, and for remote characters, Update does nothing. A
 * press removes the attached item, or else tries to attach the held item if its ID is in the
 * supported set.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MivaRo.ScoutUtilityBelt;

public class BeltInputController : MonoBehaviour
{
    private Character character;
    private ScoutUtilityBeltController beltController;
    private bool initialized;

    /// <summary>
    /// Only the first call takes effect; later calls keep the original references.
    /// </summary>
    public void Initialize(Character character, ScoutUtilityBeltController beltController)
    {
        if (initialized)
        {
            return;
        }

        this.character = character;
        this.beltController = beltController;
        initialized = true;
    }

    private void Update()
    {
        if (!initialized || character == null || beltController == null)
        {
            return;
        }

        if (!character.IsLocal)
        {
            return;
        }

        // wasPressedThisFrame is true only on the frame a press starts, so holding the key does
        // not toggle again. A missing device counts as not pressed.
        bool keyboardPressed = Keyboard.current != null && Keyboard.current.digit5Key.wasPressedThisFrame;
        bool gamepadPressed = Gamepad.current != null && Gamepad.current.dpad.down.wasPressedThisFrame;

        // Both inputs pressed on the same frame still give a single toggle.
        if (keyboardPressed || gamepadPressed)
        {
            ToggleBelt();
        }
    }

    private void ToggleBelt()
    {
        if (beltController == null)
        {
            return;
        }

        if (beltController.AttachedItem != null)
        {
            beltController.TryRemoveItem();
        }
        else
        {
            TryAttachItem();
        }
    }

    private void TryAttachItem()
    {
        Item currentItem = character.data.currentItem;
        if (currentItem == null)
        {
            return;
        }

        ushort itemID = currentItem.itemID;
        // Only supported item IDs can be attached
        if (!(itemID == 13 || itemID == 14 || itemID == 15 || itemID == 23 || itemID == 32 || itemID == 42 || itemID == 61 || itemID == 78 ||
            (Plugin.MikuFumoItemID != 0 && itemID == Plugin.MikuFumoItemID)))
        {
            return;
        }

        beltController.TryAttachItem(currentItem);
    }
}
