// Stand-in for the host game's own types (global namespace, as the plug-in uses them): characters,
// items, the item database, the inventory, the GUI root and the language setting. It is not the
// game: there is no movement, physics, weight or animation. Harmony patches Character's Start,
// GoDeadMode and FinishZombifying, so they are kept from being inlined.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum BodypartType
{
    Hand_L,
    Hand_R
}

public enum ItemState
{
    Ground,
    Held
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> AllCharacters = new();

    public CharacterRefs refs = new();
    public CharacterData data = new();
    public PlayerInventory player;
    public Vector3 LastLivingPosition;

    public PhotonView photonView => GetComponent<PhotonView>();
    public bool IsLocal => photonView.IsMine;
    public Vector3 Center => transform.position;

    private void Awake()
    {
        player = new PlayerInventory(this);
        refs.items = new CharacterItems(this);
        AllCharacters.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GoDeadMode()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FinishZombifying()
    {
    }

    /// <summary>The rigidbody of the rig's part named after the body part.</summary>
    internal Rigidbody GetBodypartRig(BodypartType part) =>
        GetComponentsInChildren<Rigidbody>(true).FirstOrDefault(r => r.name == part.ToString());

    [PunRPC]
    private void RPCA_SyncInventory(int[] itemIDs) => player.Load(itemIDs);

    public class CharacterRefs
    {
        public Component rigCreator;
        public CharacterItems items;
    }

    public class CharacterData
    {
        public Item currentItem;
    }
}

public class CharacterItems
{
    private readonly Character character;

    public Optionable<byte> currentSelectedSlot;
    public Optionable<byte> lastSelectedSlot;

    public CharacterItems(Character character) => this.character = character;

    /// <summary>Puts the item in the right hand, held there by a joint.</summary>
    public void Equip(Item item)
    {
        Rigidbody hand = character.GetBodypartRig(BodypartType.Hand_R);
        hand.gameObject.AddComponent<FixedJoint>().connectedBody = item.rig;
        item.transform.position = hand.transform.position;
        item.SetState(ItemState.Held, character);
        character.data.currentItem = item;
    }

    /// <summary>Lets go of the held item; its joint stays for the caller to remove.</summary>
    public void UnAttachEquippedItem() => character.data.currentItem = null;

    /// <summary>The game weighs what each character carries here; nothing has weight in this stand-in.</summary>
    public void RefreshAllCharacterCarryWeight()
    {
    }
}

/// <summary>
/// The inventory behind character.player (three slots). A change on one client is sent to the
/// other clients' copies of the same character.
/// </summary>
public class PlayerInventory
{
    private readonly Character character;
    private readonly ItemSlot[] itemSlots = { new(0), new(1), new(2) };

    public PlayerInventory(Character character) => this.character = character;

    public ItemSlot GetItemSlot(byte slotID) => slotID < itemSlots.Length ? itemSlots[slotID] : null;

    public bool HasEmptySlot(ushort itemID) => itemSlots.Any(s => s.IsEmpty());

    public bool AddItem(ushort itemID, object data, ref ItemSlot slot)
    {
        ItemSlot free = itemSlots.FirstOrDefault(s => s.IsEmpty());
        if (free == null || !ItemDatabase.TryGetItem(itemID, out Item prefab)) return false;
        free.prefab = prefab;
        free.data = data;
        slot = free;
        Sync();
        return true;
    }

    public void EmptySlot(Optionable<byte> slot, bool sync)
    {
        ItemSlot emptied = slot.IsSome ? GetItemSlot(slot.Value) : null;
        if (emptied == null) return;
        emptied.prefab = null;
        emptied.data = null;
        if (sync) Sync();
    }

    private void Sync() => character.photonView.RPC("RPCA_SyncInventory", RpcTarget.Others,
        itemSlots.Select(s => s.IsEmpty() ? -1 : s.prefab.itemID).ToArray());

    internal void Load(int[] itemIDs)
    {
        for (int i = 0; i < itemSlots.Length; i++)
            itemSlots[i].prefab = itemIDs[i] >= 0 && ItemDatabase.TryGetItem((ushort)itemIDs[i], out Item prefab) ? prefab : null;
    }
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public object data;

    public ItemSlot(byte itemSlotID) => this.itemSlotID = itemSlotID;

    public bool IsEmpty() => prefab == null;
}

public class Item : MonoBehaviour
{
    public ushort itemID;
    public object data;
    public Rigidbody rig;
    public Character holderCharacter;
    public ItemState itemState;

    public PhotonView photonView => GetComponent<PhotonView>();

    private void Awake() => rig = GetComponent<Rigidbody>();

    /// <summary>The game lets the item's own parts react to being stashed; none do here.</summary>
    public void OnStash()
    {
    }

    public void SetKinematic(bool value) => rig.isKinematic = value;

    public void SetKinematicNetworked(bool value) => SetKinematicNetworked(value, transform.position, transform.rotation);

    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation) =>
        photonView.RPC("RPCA_SetKinematic", RpcTarget.All, value, position, rotation);

    [PunRPC]
    private void RPCA_SetKinematic(bool value, Vector3 position, Quaternion rotation)
    {
        SetKinematic(value);
        transform.position = position;
        transform.rotation = rotation;
    }

    internal void SetState(ItemState state, Character holder)
    {
        itemState = state;
        holderCharacter = holder;
    }
}

public class ItemDatabase
{
    private static readonly Dictionary<ushort, Item> items = new();

    /// <summary>Registers a prefab under its itemID, as the game does when it loads its items.</summary>
    public static void Add(Item prefab) => items[prefab.itemID] = prefab;

    public static bool TryGetItem(ushort itemID, out Item item) => items.TryGetValue(itemID, out item) && item != null;
}

/// <summary>The game's GUI root; each client has its own.</summary>
public class GUIManager : MonoBehaviour
{
    private static readonly PerClient<GUIManager> perClient = new();

    public static GUIManager instance => perClient.Current;

    private void Awake() => perClient.Current = this;
}

public class LocalizedText
{
    public static Language CURRENT_LANGUAGE;

    public enum Language
    {
        English,
        French,
        Italian,
        German,
        SpanishSpain,
        Spanish,
        Portuguese,
        Russian,
        Ukrainian,
        SimplifiedChinese,
        TraditionalChinese,
        Japanese,
        Korean,
        Polish,
        Turkish
    }
}

namespace Zorro.Core
{
    public struct Optionable<T>
    {
        public bool IsSome { get; private set; }
        public T Value { get; private set; }

        public static Optionable<T> None => default;

        public static Optionable<T> Some(T value) => new() { IsSome = true, Value = value };
    }
}
