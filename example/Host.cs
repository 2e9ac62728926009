using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace MivaRo.ScoutUtilityBelt.Example
{
    /// <summary>
    /// The host's part around the real Plugin, for two clients (host and guest): BepInEx's part
    /// (loading Plugin), the game's part (tools, characters, GUI, frames) and the players' part.
    /// </summary>
    public class Host
    {
        public const ushort RopeID = 1;

        /// <summary>The nine supported tools with the child their loader takes (null: the root), and a rope.</summary>
        public static readonly (ushort id, string name, string child)[] Tools =
        {
            (13, "BingBong", null), (14, "Binoculars", "binoculars"), (15, "Bugle", "Bugle"),
            (23, "Compass", "Compass"), (32, "Flare", "Mesh"), (42, "Lantern", "GasLantern"),
            (61, "PirateCompass", "Compass"), (78, "Megaphone", "Mesh"), (12671, "MikuFumo", "miku"),
            (RopeID, "Rope", "Rope")
        };

        private readonly List<Item> items = new();
        private int nextViewID = 1;

        /// <param name="withoutVisual">A tool registered without the child its loader looks for.</param>
        public Host(ushort withoutVisual = 0)
        {
            Frames.Clear();
            Clients = PhotonNetwork.StartSession("host", "guest");

            // Loaded before the game registers its items, so the loaders poll.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            foreach (Player client in Clients)
                PhotonNetwork.RunAs(client, BuildClientSide);
            for (int i = 0; i < Clients.Length; i++)
                Spawn(Clients[i], new Vector3(10 * (i + 1), 0, 0));
            foreach (var tool in Tools)
                ItemDatabase.Add(BuildTool(tool.id, tool.name, tool.id == withoutVisual ? "Unnamed" : tool.child));

            Frames.Run(2);
        }

        public Player[] Clients { get; }

        /// <summary>The given client's copy of the owner's character.</summary>
        public Character CharacterOf(Player client, Player owner) =>
            Character.AllCharacters.First(c => c != null && c.gameObject.client == client && c.photonView.Owner == owner);

        /// <summary>Spawns the tool on every client, in the owner's first free slot and in its hand.</summary>
        public void Give(Player owner, ushort id)
        {
            if (!ItemDatabase.TryGetItem(id, out Item prefab)) throw new ArgumentException("no tool with ID " + id);
            Character own = CharacterOf(owner, owner);
            if (own.data.currentItem != null) throw new InvalidOperationException("hands are full");

            ItemSlot slot = null;
            PhotonNetwork.RunAs(owner, () => own.player.AddItem(id, null, ref slot));
            if (slot == null) throw new InvalidOperationException("no free slot");

            int viewID = nextViewID++;
            foreach (Player client in Clients)
            {
                PhotonNetwork.RunAs(client, () =>
                {
                    Item item = UnityEngine.Object.Instantiate(prefab);
                    item.name = prefab.name + "#" + viewID;
                    PhotonView view = item.gameObject.AddComponent<PhotonView>();
                    view.ViewID = viewID;
                    view.Owner = owner;
                    items.Add(item);

                    CharacterItems hands = CharacterOf(client, owner).refs.items;
                    hands.currentSelectedSlot = hands.lastSelectedSlot = Optionable<byte>.Some(slot.itemSlotID);
                    hands.Equip(item);
                });
            }
            Frames.Run(2);
        }

        /// <summary>Empties the owner's slot; a hand holding that slot's item lets go of it.</summary>
        public void Empty(Player owner, byte slotID)
        {
            PhotonNetwork.RunAs(owner, () => CharacterOf(owner, owner).player.EmptySlot(Optionable<byte>.Some(slotID), true));
            foreach (Player client in Clients)
            {
                CharacterItems hands = CharacterOf(client, owner).refs.items;
                if (hands.currentSelectedSlot.IsSome && hands.currentSelectedSlot.Value == slotID)
                {
                    hands.UnAttachEquippedItem();
                    hands.currentSelectedSlot = Optionable<byte>.None;
                }
            }
            Frames.Run(2);
        }

        /// <summary>Fills the owner's free slots with ropes.</summary>
        public void Fill(Player owner)
        {
            PhotonNetwork.RunAs(owner, () =>
            {
                PlayerInventory inventory = CharacterOf(owner, owner).player;
                ItemSlot slot = null;
                while (inventory.HasEmptySlot(RopeID)) inventory.AddItem(RopeID, null, ref slot);
            });
            Frames.Run(2);
        }

        /// <summary>The client presses 5 (or d-pad down) for one frame.</summary>
        public void Press(Player client, bool gamepad = false)
        {
            PhotonNetwork.RunAs(client, () =>
            {
                ButtonControl button = gamepad ? Gamepad.current.dpad.down : Keyboard.current.digit5Key;
                button.wasPressedThisFrame = true;
            });
            Frames.Run(2);
        }

        /// <summary>The owner's character dies, or finishes turning zombie, on the given clients (all by default).</summary>
        public void Die(Player owner, bool zombify = false, Vector3? lastLivingPosition = null, params Player[] on)
        {
            MethodInfo death = typeof(Character).GetMethod(zombify ? "FinishZombifying" : "GoDeadMode", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (Player client in on.Length > 0 ? on : Clients)
            {
                PhotonNetwork.RunAs(client, () =>
                {
                    Character character = CharacterOf(client, owner);
                    if (lastLivingPosition.HasValue) character.LastLivingPosition = lastLivingPosition.Value;
                    death.Invoke(character, null);
                });
            }
            Frames.Run(2);
        }

        /// <summary>Switches the client's input glyphs, as the game does when the device changes.</summary>
        public void Glyphs(Player client, bool keyboard)
        {
            PhotonNetwork.RunAs(client, () =>
            {
                foreach (TextMeshProUGUI icon in GUIManager.instance.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    if (icon.transform.parent.name == "UI_InputIcon")
                        icon.spriteAsset = new TMP_SpriteAsset { name = keyboard ? "Keyboard_Glyphs" : "Gamepad_Glyphs" };
                }
            });
            Frames.Run(2);
        }

        /// <summary>The belt prompt the client shows, with its glyph, or null while hidden.</summary>
        public string Prompt(Player client)
        {
            string shown = null;
            PhotonNetwork.RunAs(client, () =>
            {
                TextMeshProUGUI prompt = GUIManager.instance.GetComponentsInChildren<TextMeshProUGUI>(true)
                    .FirstOrDefault(t => t.name == "ItemPromptBelt");
                if (prompt != null && prompt.gameObject.activeSelf)
                    shown = prompt.text + " " + prompt.transform.Find("UI_InputIcon").GetComponentInChildren<TextMeshProUGUI>().text;
            });
            return shown;
        }

        /// <summary>The names of the visuals at the belt's attachment point of the client's copy of the owner.</summary>
        public string[] BeltVisuals(Player client, Player owner)
        {
            Transform point = CharacterOf(client, owner).GetComponent<ScoutUtilityBeltController>().AttachmentPoint;
            return point == null ? Array.Empty<string>() : point.Cast<Transform>().Select(t => t.name).ToArray();
        }

        /// <summary>The client's copy of a given tool.</summary>
        public Item ItemOf(Player client, string name) => items.First(i => i != null && i.gameObject.client == client && i.name == name);

        public string State()
        {
            var text = new StringBuilder();
            foreach (Player client in Clients)
            {
                text.AppendLine($"on the {client}'s client:");
                foreach (Player owner in Clients)
                {
                    Character character = CharacterOf(client, owner);
                    PlayerInventory inventory = character.player;
                    string slots = string.Join(", ", Enumerable.Range(0, 3)
                        .Select(i => inventory.GetItemSlot((byte)i))
                        .Select(s => s.IsEmpty() ? "-" : s.prefab.name));
                    Item belt = character.GetComponent<ScoutUtilityBeltController>()?.AttachedItem;
                    text.AppendLine($"  {owner}: hand={Name(character.data.currentItem)} slots=[{slots}] " +
                        $"belt={Name(belt)} visual=[{string.Join(", ", BeltVisuals(client, owner))}]");
                }
                text.AppendLine($"  prompt: {Prompt(client) ?? "(hidden)"}");
                foreach (Item item in items.Where(i => i != null && i.gameObject.client == client))
                {
                    text.AppendLine($"  {item.name}: at {item.transform.position} " +
                        $"{(Visible(item) ? "visible" : "hidden")} {(Collidable(item) ? "collidable" : "no collision")}");
                }
            }
            return text.ToString();
        }

        public static bool Visible(Component item) => item.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled);

        public static bool Collidable(Component item) => item.GetComponentsInChildren<Collider>(true).Any(c => c.enabled);

        private static string Name(Item item) => item == null ? "-" : item.name;

        private static Transform Child(Transform parent, string name)
        {
            Transform child = new GameObject(name).transform;
            child.SetParent(parent, false);
            return child;
        }

        /// <summary>A client's GUI with the game's item prompt, and its keyboard and gamepad.</summary>
        private static void BuildClientSide()
        {
            Keyboard.current = new Keyboard();
            Gamepad.current = new Gamepad();

            Transform gui = new GameObject("GUIManager").AddComponent<GUIManager>().transform;
            Transform prompt = Child(Child(Child(gui, "Canvas"), "ItemPromptLayout"), "ItemPromptMain");
            prompt.gameObject.AddComponent<TextMeshProUGUI>().text = "Pick up";
            TextMeshProUGUI icon = Child(Child(prompt, "UI_InputIcon"), "Glyph").gameObject.AddComponent<TextMeshProUGUI>();
            icon.spriteAsset = new TMP_SpriteAsset { name = "Keyboard_Glyphs" };
        }

        /// <summary>A character for the owner on every client, whose rig holds the waist and hands.</summary>
        public void Spawn(Player owner, Vector3 position)
        {
            int viewID = nextViewID++;
            foreach (Player client in Clients)
            {
                PhotonNetwork.RunAs(client, () =>
                {
                    var body = new GameObject("Character " + owner);
                    body.transform.position = position;
                    PhotonView view = body.AddComponent<PhotonView>();
                    view.ViewID = viewID;
                    view.Owner = owner;

                    Transform rig = Child(body.transform, "Rig");
                    Child(Child(rig, "Hip"), "WaistR1");
                    Child(rig, "Hand_R").gameObject.AddComponent<Rigidbody>();
                    Child(rig, "Hand_L").gameObject.AddComponent<Rigidbody>();
                    body.AddComponent<Character>().refs.rigCreator = rig;
                });
            }
        }

        /// <summary>A tool prefab: a rigidbody root with its visual (renderer and collider) as the named child.</summary>
        private static Item BuildTool(ushort id, string name, string child)
        {
            var root = new GameObject(name);
            root.AddComponent<Rigidbody>();
            GameObject visual = child == null ? root : Child(root.transform, child).gameObject;
            visual.AddComponent<Renderer>();
            visual.AddComponent<Collider>();
            Item item = root.AddComponent<Item>();
            item.itemID = id;
            return item;
        }
    }
}
