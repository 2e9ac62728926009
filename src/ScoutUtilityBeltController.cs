/*
 * Keeps one game item on a belt object parented to a character's waist bone, and keeps every
 * Photon client in step about it. The owning client attaches a held item by building a per-item
 * visual component, hiding and freezing the real item and clearing its inventory slot. It then
 * sends the item's view ID to the other clients so they hide the same item. Taking the item back
 * goes through the master client, which checks the request, puts the item into the owner's
 * inventory and tells all clients to show and equip it once that slot has synced. A death drop
 * also goes through the master but places the item on the ground, and boolean flags keep each path
 * from overlapping or repeating.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using Zorro.Core;
using MivaRo.ScoutUtilityBelt.Items;
namespace MivaRo.ScoutUtilityBelt
{
    /// <summary>
    /// Lives on the character's GameObject, and the per-item belt controllers are added to this
    /// same object. Initialize must succeed first, because TryAttachItem needs the AttachmentPoint
    /// it creates.
    /// </summary>
    public class ScoutUtilityBeltController : MonoBehaviour
    {
        /// <summary>
        /// Set only by Initialize; while it is null, every public entry point and the RPC handlers
        /// that check it return early.
        /// </summary>
        private Character character;
        /// <summary>
        /// Owner-side flag, true from TryRemoveItem until the master's result arrives or a death
        /// drop finishes, so only one remove request is outstanding at a time.
        /// </summary>
        private bool removeRequestPending;
        /// <summary>
        /// Master-side flag covering the span from AddItem until the completion is applied on the
        /// master; HandleRemoveRequest rejects new requests while it is set.
        /// </summary>
        private bool removeInProgress;
        /// <summary>
        /// Lets Initialize do its setup once; it stays false if the waist bone is not found, so a
        /// later call can try again.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Stops RequestDropAttachedItemOnDeath from sending twice; ApplyDeathDrop and a new attach
        /// clear it.
        /// </summary>
        private bool deathDropRequested;
        /// <summary>
        /// Set on the master when it broadcasts the drop, so further requests for the same item are
        /// ignored until ApplyDeathDrop clears it.
        /// </summary>
        private bool deathDropBroadcasted;
        public Transform BeltRoot { get; private set; }
        public Transform AttachmentPoint { get; private set; }
        /// <summary>
        /// Only one item at a time: attaching is refused while this is set, and the remove and
        /// death-drop paths compare incoming view IDs against it.
        /// </summary>
        public Item AttachedItem { get; private set; }
        /// <summary>
        /// Searches from the rig creator's transform when there is one and otherwise from the
        /// character's own transform; a null character or a call after success does nothing.
        /// </summary>
        public void Initialize(Character character)
        {
            if (initialized || character == null) return;

            this.character = character;

            Transform animationRoot = character.refs.rigCreator != null ? character.refs.rigCreator.transform : character.transform;

            // A missing bone returns before anything is created, leaving initialized false.
            Transform waist = FindDeepChild(animationRoot, "WaistR1");

            if (waist == null)
            {
                Plugin.Log.LogWarning("[ScoutUtilityBelt] WaistR1 not found on " + character.name);
                return;
            }

            GameObject beltRootObj = new GameObject("ScoutUtilityBelt");
            Transform beltRoot = beltRootObj.transform;

            // Passing false keeps the new object's default local transform, so it sits exactly on
            // the waist bone instead of keeping its world position.
            beltRoot.SetParent(waist, false);

            GameObject attachPointObj = new GameObject("BeltAttachmentPoint");
            Transform attachPoint = attachPointObj.transform;

            attachPoint.SetParent(beltRoot, false);

            // With an identity local transform, the attachment point takes the waist bone's pose
            // directly.
            attachPoint.localPosition = Vector3.zero;
            attachPoint.localRotation = Quaternion.identity;
            attachPoint.localScale = Vector3.one;

            // Assigned only after both objects exist, so a failed setup never leaves
            // AttachmentPoint set.
            BeltRoot = beltRoot;
            AttachmentPoint = attachPoint;
            initialized = true;

            Plugin.Log.LogInfo("[ScoutUtilityBelt] Initialized on " + character.name);
        }
        /// <summary>
        /// Calls the non-public Character.GetBodypartRig by reflection, passing the boxed enum; if
        /// the method is not found, the ?. yields null and ReleaseItemFromHands skips that hand.
        /// </summary>
        private Rigidbody GetHandRigidbody(BodypartType hand)
        {
            MethodInfo method = typeof(Character).GetMethod(
                "GetBodypartRig",
                BindingFlags.Instance | BindingFlags.NonPublic
            );

            return method?.Invoke(character, new object[] { hand }) as Rigidbody;
        }

        /// <summary>
        /// Picks the SetState overload taking an ItemState and a Character, then sets Ground with a
        /// null holder; if that overload is not found, nothing happens.
        /// </summary>
        private void SetItemGround(Item item)
        {
            MethodInfo setState = typeof(Item).GetMethod(
                "SetState",
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(ItemState), typeof(Character) },
                null
            );

            setState?.Invoke(item, new object[] { ItemState.Ground, null });
        }
        /// <summary>
        /// Detaches the item from the character: it unequips through CharacterItems if the item is
        /// the current one, destroys the hand joints tied to the item's rig, then clears the holder
        /// and current-item references.
        /// </summary>
        private void ReleaseItemFromHands(Item item)
        {
            if (character == null || item == null) return;

            CharacterItems items = character.refs.items;

            if (character.data.currentItem == item)
            {
                items.UnAttachEquippedItem();
            }

            Rigidbody rightHand = GetHandRigidbody(BodypartType.Hand_R);
            Rigidbody leftHand = GetHandRigidbody(BodypartType.Hand_L);

            if (rightHand != null)
            {
                // Only joints whose connected body is this item's rig are destroyed; joints to
                // other bodies on the same hand stay.
                foreach (FixedJoint joint in rightHand.GetComponents<FixedJoint>())
                {
                    if (joint.connectedBody == item.rig)
                        Destroy(joint);
                }
            }

            if (leftHand != null)
            {
                foreach (FixedJoint joint in leftHand.GetComponents<FixedJoint>())
                {
                    if (joint.connectedBody == item.rig)
                        Destroy(joint);
                }
            }

            item.holderCharacter = null;

            // Checked again after the joints are gone, so currentItem is null for this item
            // whatever UnAttachEquippedItem left behind.
            if (character.data.currentItem == item) character.data.currentItem = null;
        }
        /// <summary>
        /// Maps each supported item ID to the static prefab field its visual needs. Any other ID
        /// returns false, which makes TryAttachItem refuse the item and keeps ApplyRemoteItemAttach
        /// waiting.
        /// </summary>
        private bool IsVisualPrefabLoaded(ushort itemID)
        {
            switch (itemID)
            {
                case 23:
                    return Plugin.CompassVisualPrefab != null;

                case 42:
                    return Plugin.LanternVisualPrefab != null;

                case 61:
                    return Plugin.PirateCompassVisualPrefab != null;

                case 78:
                    return Plugin.MegaphoneVisualPrefab != null;

                case 32:
                    return Plugin.FlareVisualPrefab != null;

                case 15:
                    return Plugin.BugleVisualPrefab != null;

                case 14:
                    return Plugin.BinocularsVisualPrefab != null;

                case 13:
                    return Plugin.BingBongVisualPrefab != null;
                case 12671:
                    return Plugin.MikuFumoVisualPrefab != null;
            }

            return false;
        }
        /// <summary>
        /// Each case reuses the matching controller component on this GameObject or adds one, then
        /// passes it the prefab and AttachmentPoint and returns that controller's Initialize
        /// result. A missing prefab, an unlisted ID or no attachment point gives false before any
        /// controller is touched.
        /// </summary>
        private bool InitializeBeltVisual(Item item)
        {
            if (AttachmentPoint == null) return false;
            // COMPASS
            switch (item.itemID)
            {
                case 23:
                    if (Plugin.CompassVisualPrefab == null) return false;
                    CompassBeltController compass = GetComponent<CompassBeltController>();
                    if (compass == null)
                    {
                        compass = gameObject.AddComponent<CompassBeltController>();
                    }
                    return compass.Initialize(
                        Plugin.CompassVisualPrefab,
                        AttachmentPoint
                    );
                // LANTERN
                case 42:
                    if (Plugin.LanternVisualPrefab == null) return false;
                    LanternBeltController lantern = GetComponent<LanternBeltController>();
                    if (lantern == null)
                    {
                        lantern = gameObject.AddComponent<LanternBeltController>();
                    }
                    return lantern.Initialize(
                        Plugin.LanternVisualPrefab,
                        AttachmentPoint
                    );
                // PIRATE COMPASS
                case 61:
                    if (Plugin.PirateCompassVisualPrefab == null) return false;
                    PirateCompassBeltController pirateCompass = GetComponent<PirateCompassBeltController>();
                    if (pirateCompass == null)
                    {
                        pirateCompass = gameObject.AddComponent<PirateCompassBeltController>();
                    }
                    return pirateCompass.Initialize(
                        Plugin.PirateCompassVisualPrefab,
                        AttachmentPoint
                    );
                // MEGAPHONE
                case 78:
                    if (Plugin.MegaphoneVisualPrefab == null) return false;
                    MegaphoneBeltController megaphone = GetComponent<MegaphoneBeltController>();
                    if (megaphone == null)
                    {
                        megaphone = gameObject.AddComponent<MegaphoneBeltController>();
                    }
                    return megaphone.Initialize(
                        Plugin.MegaphoneVisualPrefab,
                        AttachmentPoint
                    );
                // FLARE
                case 32:
                    if (Plugin.FlareVisualPrefab == null) return false;
                    FlareBeltController flare = GetComponent<FlareBeltController>();
                    if (flare == null)
                    {
                        flare = gameObject.AddComponent<FlareBeltController>();
                    }
                    return flare.Initialize(
                        Plugin.FlareVisualPrefab,
                        AttachmentPoint
                    );
                // BUGLE
                case 15:
                    if (Plugin.BugleVisualPrefab == null) return false;
                    BugleBeltController bugle = GetComponent<BugleBeltController>();
                    if (bugle == null)
                    {
                        bugle = gameObject.AddComponent<BugleBeltController>();
                    }
                    return bugle.Initialize(
                        Plugin.BugleVisualPrefab,
                        AttachmentPoint
                    );
                // BINOCULARS
                case 14:
                    if (Plugin.BinocularsVisualPrefab == null) return false;
                    BinocularsBeltController binoculars = GetComponent<BinocularsBeltController>();
                    if (binoculars == null)
                    {
                        binoculars = gameObject.AddComponent<BinocularsBeltController>();
                    }
                    return binoculars.Initialize(
                        Plugin.BinocularsVisualPrefab,
                        AttachmentPoint
                    );
                // BINGBONG
                case 13:
                    if (Plugin.BingBongVisualPrefab == null) return false;
                    BingBongBeltController bingBong = GetComponent<BingBongBeltController>();
                    if (bingBong == null)
                    {
                        bingBong = gameObject.AddComponent<BingBongBeltController>();
                    }
                    return bingBong.Initialize(
                        Plugin.BingBongVisualPrefab,
                        AttachmentPoint
                    );
                // MIKUFUMO
                case 12671:
                    if (Plugin.MikuFumoVisualPrefab == null) return false;
                    MikuFumoBeltController mikuFumo = GetComponent<MikuFumoBeltController>();
                    if (mikuFumo == null)
                    {
                        mikuFumo = gameObject.AddComponent<MikuFumoBeltController>();
                    }
                    return mikuFumo.Initialize(
                        Plugin.MikuFumoVisualPrefab,
                        AttachmentPoint
                    );
            }
            return false;
        }
        /// <summary>
        /// Looks up the controller type that InitializeBeltVisual uses for the same ID and asks it
        /// to remove its visual; the component stays on the GameObject for reuse. Unlisted IDs and
        /// absent components do nothing.
        /// </summary>
        private void RemoveBeltVisual(Item item)
        {
            switch (item.itemID)
            {
                case 23:
                    CompassBeltController compass = GetComponent<CompassBeltController>();
                    if (compass != null) compass.RemoveVisual();
                    break;
                case 42:
                    LanternBeltController lantern = GetComponent<LanternBeltController>();
                    if (lantern != null) lantern.RemoveVisual();
                    break;
                case 61:
                    PirateCompassBeltController pirateCompass = GetComponent<PirateCompassBeltController>();
                    if (pirateCompass != null) pirateCompass.RemoveVisual();
                    break;
                case 78:
                    MegaphoneBeltController megaphone = GetComponent<MegaphoneBeltController>();
                    if (megaphone != null) megaphone.RemoveVisual();
                    break;
                case 32:
                    FlareBeltController flare = GetComponent<FlareBeltController>();
                    if (flare != null) flare.RemoveVisual();
                    break;
                case 15:
                    BugleBeltController bugle = GetComponent<BugleBeltController>();
                    if (bugle != null) bugle.RemoveVisual();
                    break;
                case 14:
                    BinocularsBeltController binoculars = GetComponent<BinocularsBeltController>();
                    if (binoculars != null) binoculars.RemoveVisual();
                    break;
                case 13:
                    BingBongBeltController bingBong = GetComponent<BingBongBeltController>();
                    if (bingBong != null) bingBong.RemoveVisual();
                    break;
                case 12671:
                    MikuFumoBeltController mikuFumo = GetComponent<MikuFumoBeltController>();
                    if (mikuFumo != null) mikuFumo.RemoveVisual();
                    break;
            }
        }

        /// <summary>
        /// Runs on the other clients after the owner attaches; only a message whose sender owns
        /// this character's view is accepted.
        /// </summary>
        [PunRPC]
        private void RPCA_AttachItemToBelt(int itemViewID, PhotonMessageInfo info)
        {
            if (info.Sender == null || info.photonView == null || info.Sender != info.photonView.Owner) return;

            StartCoroutine(ApplyRemoteItemAttach(itemViewID));
        }
        /// <summary>
        /// The item's view may not exist yet on this client, so the loop looks it up again each
        /// frame until an Item is found, then waits each frame for Initialize and the item's
        /// prefab.
        /// </summary>
        private IEnumerator ApplyRemoteItemAttach(int itemViewID)
        {
            Item item = null;
            while (item == null)
            {
                PhotonView itemView = PhotonView.Find(itemViewID);
                if (itemView != null) item = itemView.GetComponent<Item>();
                if (item == null) yield return null;
            }
            while (AttachmentPoint == null || !IsVisualPrefabLoaded(item.itemID))
            {
                yield return null;
            }
            // A repeated message for the same item ends here, and a different item while one is
            // attached is refused rather than replacing it.
            if (AttachedItem == item) yield break;

            if (AttachedItem != null)
            {
                Plugin.Log.LogWarning(
                    "[ScoutUtilityBelt] Another item is already attached!"
                );

                yield break;
            }

            // The visual is built before the real item is changed, so a failure leaves the item as
            // it was.
            if (!InitializeBeltVisual(item))
            {
                Plugin.Log.LogError(
                    "[ScoutUtilityBelt] Failed to create remote item visual!"
                );

                yield break;
            }

            item.OnStash();

            ReleaseItemFromHands(item);

            // ReleaseItemFromHands has just cleared currentItem if this item was held, so a
            // selected slot with nothing in hand is deselected here.
            if (character != null &&
                character.refs.items.currentSelectedSlot.IsSome &&
                character.data.currentItem == null)
            {
                character.refs.items.currentSelectedSlot = Optionable<byte>.None;
            }

            SetItemGround(item);

            AttachedItem = item;

            // The owner path calls the local SetKinematic, while this copy uses the networked
            // call.
            item.SetKinematicNetworked(true);

            // The true argument includes inactive children, so every renderer and collider under
            // the item is switched off and the hidden item neither shows nor collides.
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }

            foreach (Collider collider in item.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            Plugin.Log.LogInfo(
                "[ScoutUtilityBelt] Remote item attached! ID: "
                + item.itemID
            );
        }

        /// <summary>
        /// Only the master handles this, and only for a request from the owner of this character's
        /// view.
        /// </summary>
        [PunRPC]
        private void RPCA_RequestRemoveItemFromBelt(int itemViewID, PhotonMessageInfo info)
        {
            if (!PhotonNetwork.IsMasterClient) return;

            if (character == null) return;
            if (info.Sender != character.photonView.Owner) return;

            HandleRemoveRequest(itemViewID, info.Sender);
        }
        /// <summary>
        /// Checks that this is the master with no remove running, that the view ID matches the
        /// attached item, that the hands are empty and that the inventory has room for this item
        /// ID. Every rejection sends false back to the sender, which clears their
        /// removeRequestPending.
        /// </summary>
        private void HandleRemoveRequest(int itemViewID, Player sender)
        {
            if (!PhotonNetwork.IsMasterClient || character == null || removeInProgress)
            {
                SendRemoveResult(sender, false);
                return;
            }

            Item item = AttachedItem;
            if (item == null || item.photonView.ViewID != itemViewID)
            {
                SendRemoveResult(sender, false);
                return;
            }

            if (character.data.currentItem != null)
            {
                SendRemoveResult(sender, false);
                return;
            }

            if (!character.player.HasEmptySlot(item.itemID))
            {
                SendRemoveResult(sender, false);
                return;
            }

            // Set before AddItem so a request arriving in between is rejected; it is cleared on
            // AddItem failure, in ApplyRemoveItemFromBelt or in ApplyDeathDrop.
            removeInProgress = true;

            ItemSlot insertedSlot = null;
            // AddItem reports the slot it filled through the ref parameter, and that slot number
            // is what every client waits for before equipping.
            if (!character.player.AddItem(item.itemID, item.data, ref insertedSlot) || insertedSlot == null)
            {
                removeInProgress = false;
                SendRemoveResult(sender, false);
                return;
            }

            int slotID = insertedSlot.itemSlotID;

            // Sent to All, the master included, so each client restores the item itself; the
            // success result to the sender follows right after.
            character.photonView.RPC(
                "RPCA_CompleteRemoveItemFromBelt",
                RpcTarget.All,
                itemViewID,
                slotID
            );

            SendRemoveResult(sender, true);
        }
        /// <summary>
        /// When the master is also the requester, the result handler runs directly instead of
        /// through an RPC to itself; otherwise the RPC goes only to the target player.
        /// </summary>
        private void SendRemoveResult(Player target, bool success)
        {
            if (target == PhotonNetwork.LocalPlayer)
            {
                RPCA_RemoveRequestResult(success);
            }
            else character?.photonView.RPC(
                "RPCA_RemoveRequestResult",
                target,
                success
            );
        }

        /// <summary>
        /// Clears the pending flag whether the request succeeded or not; on success the item is
        /// shown by the separate completion RPC.
        /// </summary>
        [PunRPC]
        private void RPCA_RemoveRequestResult(bool success)
        {
            removeRequestPending = false;

            if (!success)
            {
                Plugin.Log.LogWarning(
                    "[ScoutUtilityBelt] Remove request rejected!"
                );
            }
        }

        /// <summary>
        /// Accepted only from the master client, which sends it from HandleRemoveRequest.
        /// </summary>
        [PunRPC]
        private void RPCA_CompleteRemoveItemFromBelt(int itemViewID, int slotID, PhotonMessageInfo info)
        {
            if (info.Sender == null || !info.Sender.IsMasterClient) return;

            StartCoroutine(ApplyRemoveItemFromBelt(itemViewID, slotID));
        }
        /// <summary>
        /// Runs on every client. It waits for the item's view, then for the slot the master filled
        /// to sync with a prefab of the same item ID, and only then shows and equips the real item.
        /// For example, if the master filled slot 2 with item ID 42, each client polls its copy of
        /// slot 2 until it is non-empty and its prefab's itemID is 42.
        /// </summary>
        private IEnumerator ApplyRemoveItemFromBelt(int itemViewID, int slotID)
        {
            Item item = null;

            while (item == null)
            {
                PhotonView itemView = PhotonView.Find(itemViewID);
                if (itemView != null) item = itemView.GetComponent<Item>();
                if (item == null) yield return null;
            }
            // Checked after the first wait, as the character may be gone by then.
            if (character == null) yield break;

            // WAIT
            while (true)
            {
                ItemSlot slot = character.player.GetItemSlot(
                    (byte)slotID
                );

                // The match is by item ID, not by instance, so any prefab of that item type in the
                // slot ends the wait.
                if (slot != null &&
                    !slot.IsEmpty() &&
                    slot.prefab != null &&
                    slot.prefab.itemID == item.itemID)
                {
                    break;
                }

                yield return null;
            }

            CharacterItems items = character.refs.items;

            // Returns while the item is still hidden and AttachedItem is still set. The host takes
            // back the slot it filled, so the item is only on the belt and can be asked for again.
            if (character.data.currentItem != null)
            {
                Plugin.Log.LogError(
                    "[ScoutUtilityBelt] Cannot restore item: hands are occupied!"
                );

                if (PhotonNetwork.IsMasterClient)
                {
                    character.player.EmptySlot(
                        Optionable<byte>.Some((byte)slotID),
                        true
                    );
                    removeInProgress = false;
                }

                yield break;
            }

            // Restored before Equip so the equipped item is visible and solid; forceRenderingOff
            // is also cleared.
            Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
            }

            Collider[] colliders = item.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                collider.enabled = true;
            }

            // Both the current and last selected slot point at the filled slot, so the equipped
            // item lines up with the inventory slot it came back into.
            items.currentSelectedSlot = Optionable<byte>.Some((byte)slotID);
            items.lastSelectedSlot = Optionable<byte>.Some((byte)slotID);

            items.Equip(item);

            // The belt visual comes down only after Equip, and AttachedItem is cleared right
            // after, which lets the next attach go through.
            RemoveBeltVisual(item);

            AttachedItem = null;

            // Only the master ever sets removeInProgress, so only the master releases it.
            if (PhotonNetwork.IsMasterClient)
            {
                removeInProgress = false;
            }
            // Only the owning client plays the pickup sound. It does this by reflection on
            // RequestPickupSound, on a component looked up by the type name MikuFumoSqueeze; if
            // either is missing, nothing happens.
            if (character.photonView.IsMine &&
                item.itemID == Plugin.MikuFumoItemID)
            {
                MonoBehaviour mikuFumoScript =
                    item.GetComponent("MikuFumoSqueeze") as MonoBehaviour;

                if (mikuFumoScript != null)
                {
                    var requestPickupSound = mikuFumoScript.GetType().GetMethod(
                        "RequestPickupSound",
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic
                    );

                    requestPickupSound?.Invoke(mikuFumoScript, null);
                }
            }
            Plugin.Log.LogInfo(
                "[ScoutUtilityBelt] Original item restored! ID: "
                + item.itemID
            );
        }
        /// <summary>
        /// The flag keeps a second call from sending again. A master client handles the drop in
        /// place, and other clients ask the master by RPC with the item's view ID and the drop
        /// position.
        /// </summary>
        public void RequestDropAttachedItemOnDeath(Vector3 dropPosition)
        {
            if (character == null || AttachedItem == null || deathDropRequested)
                return;

            deathDropRequested = true;

            int itemViewID = AttachedItem.photonView.ViewID;

            if (PhotonNetwork.IsMasterClient)
            {
                HandleDeathDropRequest(itemViewID, dropPosition);
            }
            else character.photonView.RPC(
                "RPCA_RequestDropAttachedItemOnDeath",
                RpcTarget.MasterClient,
                itemViewID,
                dropPosition
            );
        }

        /// <summary>
        /// Runs on every client after the master's broadcast. It takes down the belt visual and
        /// moves the real item to the drop position with the character's rotation. It then makes
        /// the item visible and solid again and sets it to the ground state.
        /// </summary>
        private IEnumerator ApplyDeathDrop(
            int itemViewID,
            Vector3 dropPosition
        )
        {
            Item item = null;

            while (item == null)
            {
                PhotonView itemView = PhotonView.Find(itemViewID);
                if (itemView != null) item = itemView.GetComponent<Item>();
                if (item == null) yield return null;
            }

            if (character == null) yield break;

            // =========================
            // ITEM JATUH KE TANAH
            // =========================

            RemoveBeltVisual(item);

            item.OnStash();

            item.transform.position = dropPosition;
            item.transform.rotation = character.transform.rotation;

            Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in renderers)
            {
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
            }

            Collider[] colliders = item.GetComponentsInChildren<Collider>(true);

            foreach (Collider collider in colliders)
            {
                collider.enabled = true;
            }

            SetItemGround(item);

            // hanya master yang boleh set physics networked
            if (PhotonNetwork.IsMasterClient)
            {
                // The drop position and rotation are passed along, so the item is released from
                // kinematic at the same place each client moved it to.
                item.SetKinematicNetworked(
                    false,
                    dropPosition,
                    item.transform.rotation
                );
            }

            // =========================
            // CLEAR STATE
            // =========================

            AttachedItem = null;

            // Clearing the remove flags here also ends any remove request still pending when the
            // drop happened; the death flags are reset so a later attach can be dropped again.
            removeRequestPending = false;
            removeInProgress = false;

            deathDropRequested = false;
            deathDropBroadcasted = false;

            Plugin.Log.LogInfo(
                "[ScoutUtilityBelt] Belt item dropped on death! ID: "
                + item.itemID
            );
        }

        /// <summary>
        /// Master-only, and only for the owner of this character's view, like the remove request.
        /// </summary>
        [PunRPC]
        private void RPCA_RequestDropAttachedItemOnDeath(
            int itemViewID,
            Vector3 dropPosition,
            PhotonMessageInfo info
        )
        {
            if (!PhotonNetwork.IsMasterClient || character == null)
                return;

            if (info.Sender != character.photonView.Owner)
                return;

            HandleDeathDropRequest(itemViewID, dropPosition);
        }
        /// <summary>
        /// deathDropBroadcasted makes the broadcast happen once per attached item, even if several
        /// requests arrive; a view ID that does not match the attached item is ignored.
        /// </summary>
        private void HandleDeathDropRequest(
            int itemViewID,
            Vector3 dropPosition
        )
        {
            if (!PhotonNetwork.IsMasterClient ||
                character == null ||
                AttachedItem == null ||
                deathDropBroadcasted)
                return;

            Item item = AttachedItem;

            if (item.photonView.ViewID != itemViewID)
                return;

            // Setting deathDropRequested on the master as well stops a later
            // RequestDropAttachedItemOnDeath on the master from starting a second request.
            deathDropRequested = true;
            deathDropBroadcasted = true;

            character.photonView.RPC(
                "RPCA_DropAttachedItemOnDeath",
                RpcTarget.All,
                itemViewID,
                dropPosition
            );
        }

        /// <summary>
        /// Accepted only from the master client; each receiver then runs the drop itself.
        /// </summary>
        [PunRPC]
        private void RPCA_DropAttachedItemOnDeath(
            int itemViewID,
            Vector3 dropPosition,
            PhotonMessageInfo info
        )
        {
            if (info.Sender == null || !info.Sender.IsMasterClient)
                return;

            StartCoroutine(
                ApplyDeathDrop(
                    itemViewID,
                    dropPosition
                )
            );
        }
        /// <summary>
        /// Only the held item that occupies the selected inventory slot can be attached, and only
        /// when the belt is empty and the item's visual prefab is loaded. All checks and the visual
        /// creation come before any change to the item, so a false return leaves the item, hands
        /// and slot as they were.
        /// </summary>
        public bool TryAttachItem(Item item)
        {
            if (character == null || AttachmentPoint == null) return false;
            if (AttachedItem != null) return false;
            if (character.data.currentItem != item) return false;
            // A zero MikuFumoItemID turns that extra ID off, and an ID allowed here still has to
            // pass IsVisualPrefabLoaded next.
            if (item.itemID != 13 && item.itemID != 14 && item.itemID != 15 && item.itemID != 23 &&
                item.itemID != 32 && item.itemID != 42 && item.itemID != 61 && item.itemID != 78 &&
                (Plugin.MikuFumoItemID == 0 || item.itemID != Plugin.MikuFumoItemID))
            {
                return false;
            }
            if (!IsVisualPrefabLoaded(item.itemID))
            {
                Plugin.Log.LogWarning(
                    "[ScoutUtilityBelt] Item visual prefab is not loaded! ID: "
                    + item.itemID
                );
                return false;
            }
            if (!character.refs.items.currentSelectedSlot.IsSome) return false;

            byte slotID = character.refs.items.currentSelectedSlot.Value;

            ItemSlot itemSlot = character.player.GetItemSlot(slotID);

            if (itemSlot == null || itemSlot.IsEmpty()) return false;
            if (!InitializeBeltVisual(item)) return false;

            // The item is stashed and released from the hands before the selection and slot are
            // cleared.
            item.OnStash();

            ReleaseItemFromHands(item);

            character.refs.items.currentSelectedSlot = Optionable<byte>.None;
            SetItemGround(item);
            // A fresh attach starts with both death flags cleared, so this item can be dropped on
            // a later death.
            deathDropRequested = false;
            deathDropBroadcasted = false;
            AttachedItem = item;

            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }

            foreach (Collider collider in item.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            // Velocities are zeroed before going kinematic, so the item keeps no motion from the
            // hands.
            item.rig.linearVelocity = Vector3.zero;
            item.rig.angularVelocity = Vector3.zero;
            item.SetKinematic(true);

            // The item leaves its inventory slot, and the carry weight is recalculated right
            // after.
            character.player.EmptySlot(
                Optionable<byte>.Some(slotID),
                true
            );

            character.refs.items.RefreshAllCharacterCarryWeight();

            // Only the view ID is sent; each receiver finds the item by it and hides the item
            // itself.
            character.photonView.RPC(
                "RPCA_AttachItemToBelt",
                RpcTarget.Others,
                item.photonView.ViewID
            );

            Plugin.Log.LogInfo(
                "[ScoutUtilityBelt] Item attached to belt! ID: "
                + item.itemID
            );

            return true;
        }

        /// <summary>
        /// Returns true when a request was started, not when the item came back; the outcome
        /// arrives later through RPCA_RemoveRequestResult and the completion RPC. The hands must be
        /// empty, and only one request can be pending.
        /// </summary>
        public bool TryRemoveItem()
        {
            if (character == null || AttachedItem == null) return false;
            if (removeRequestPending) return false;
            if (character.data.currentItem != null)
            {
                Plugin.Log.LogWarning(
                    "[ScoutUtilityBelt] Hands must be empty!"
                );

                return false;
            }

            Item item = AttachedItem;
            removeRequestPending = true;

            int itemViewID = item.photonView.ViewID;

            if (PhotonNetwork.IsMasterClient)
            {
                // On the master the request is handled in place with the local player as sender,
                // which SendRemoveResult answers directly.
                HandleRemoveRequest(
                    itemViewID,
                    PhotonNetwork.LocalPlayer
                );
            }
            else character.photonView.RPC(
                "RPCA_RequestRemoveItemFromBelt",
                RpcTarget.MasterClient,
                itemViewID
            );
            return true;
        }
        /// <summary>
        /// Depth-first in child order: each child's whole subtree is searched before its next
        /// sibling, and the first match wins. For example, with children A and B where A has a
        /// descendant named WaistR1 and B is itself named WaistR1, A's descendant is returned.
        /// Returns null when nothing matches.
        /// </summary>
        private Transform FindDeepChild(Transform parent, string targetName)
        {
            foreach (Transform child in parent)
            {
                if (child.name == targetName)
                    return child;

                Transform found = FindDeepChild(child, targetName);

                if (found != null)
                    return found;
            }

            return null;
        }
    }
}
