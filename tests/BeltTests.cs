/*
 * Checks the belt plug-in end to end: each test builds a fresh two-client Host from the example,
 * drives it with gives, presses and frames, then asserts that the host's and the guest's copies of
 * a character agree. The constructor captures console output before the Host loads the plugin, so
 * tests can search the log for loading and rejection messages. Several statics are shared across
 * tests: the console, the language and the Harmony patches. For that reason Dispose restores the
 * console and removes the patches, and the constructor resets the language.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using MivaRo.ScoutUtilityBelt;
using MivaRo.ScoutUtilityBelt.Example;
using MivaRo.ScoutUtilityBelt.Items;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

// The stand-ins are process-wide, as one game process is.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivaRo.ScoutUtilityBelt.Tests
{
    /// <summary>
    /// Each test loads the real Plugin into the example's Host (host and guest clients) and checks
    /// what the players see on both clients.
    /// </summary>
    public class BeltTests : IDisposable
    {
        /// <summary>
        /// The real console is kept so that Dispose can put it back. The log gathers everything
        /// written during one test, including what the plugin writes while it loads.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new();
        private Host host;
        private Player[] clients;
        private Player hostClient, guest;

        public BeltTests()
        {
            // The console is redirected before Start, so the plugin's load messages land in the
            // log. English is set because the language is static and the prompt test leaves it at
            // French or at 15.
            Console.SetOut(log);
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
            Start();
        }

        /// <summary>The next test's Plugin patches the game again, as a new game process would.</summary>
        public void Dispose()
        {
            new Harmony("MivaRo.ScoutUtilityBelt").UnpatchAll("MivaRo.ScoutUtilityBelt");
            Console.SetOut(console);
        }

        /// <summary>
        /// A non-zero id builds a Host whose visual for that tool is missing. The missing-visual
        /// test calls this again with 14, which replaces the host made by the constructor.
        /// </summary>
        private void Start(ushort withoutVisual = 0)
        {
            host = new Host(withoutVisual);
            clients = host.Clients;
            (hostClient, guest) = (clients[0], clients[1]);
        }

        /// <summary>
        /// Each client holds its own copy of every character, so the same owner's controller
        /// differs per client.
        /// </summary>
        private ScoutUtilityBeltController Belt(Player client, Player owner) =>
            host.CharacterOf(client, owner).GetComponent<ScoutUtilityBeltController>();

        /// <summary>
        /// On every client the owner holds the item, and its belt has neither an attached item nor
        /// a visual.
        /// </summary>
        private void AssertHeld(Player owner, string itemName)
        {
            foreach (Player client in clients)
            {
                Character character = host.CharacterOf(client, owner);
                Assert.Equal(itemName, character.data.currentItem?.name);
                Assert.Null(Belt(client, owner).AttachedItem);
                Assert.Empty(host.BeltVisuals(client, owner));
            }
        }

        /// <summary>
        /// The attached item must be the very Item object of that client's copy. The hand and slot
        /// 0 are empty, the item is hidden and not collidable, and exactly one visual shows.
        /// </summary>
        private void AssertOnBelt(Player owner, string itemName)
        {
            foreach (Player client in clients)
            {
                Item item = host.ItemOf(client, itemName);
                Assert.Same(item, Belt(client, owner).AttachedItem);
                Assert.Null(host.CharacterOf(client, owner).data.currentItem);
                Assert.True(host.CharacterOf(client, owner).player.GetItemSlot(0).IsEmpty());
                Assert.False(Host.Visible(item));
                Assert.False(Host.Collidable(item));
                Assert.Single(host.BeltVisuals(client, owner));
            }
        }

        [Fact]
        public void Load_PatchesTheGameAndLoadsAllNineVisuals()
        {
            Assert.Contains("Harmony patches applied!", log.ToString());
            // Nine is the number of tool ids in the Visual theory below; each counted line carries
            // the tag and "loaded!".
            Assert.Equal(9, log.ToString().Split('\n').Count(l => l.Contains("[ScoutUtilityBelt]") && l.Contains("loaded!")));
        }

        [Fact]
        public void SetUp_StartingCharacterGetsOneBeltAndEachControllerOnce()
        {
            // A second guest character is spawned after loading, so only Start can set it up. One
            // frame lets that Start run.
            host.Spawn(guest, new Vector3(30, 0, 0));
            Frames.Run();

            foreach (Player client in clients)
            {
                // The last live character whose root belongs to this client is taken to be the one
                // just spawned.
                Character late = Character.AllCharacters.Last(c => c != null && c.gameObject.client == client);
                // The original characters were set up by the loaders and again by Start.
                foreach (Character character in new[] { late, host.CharacterOf(client, guest) })
                {
                    Transform waist = character.GetComponentsInChildren<Transform>().Single(t => t.name == "WaistR1");
                    // Assert.Single fails if setting a character up twice left two belts on the
                    // waist.
                    Transform belt = Assert.Single(waist.Cast<Transform>(), t => t.name == "ScoutUtilityBelt");
                    Assert.NotNull(belt.Find("BeltAttachmentPoint"));
                    Assert.Single(character.GetComponents<ScoutUtilityBeltController>());
                    Assert.Single(character.GetComponents<BeltPromptController>());
                    Assert.Single(character.GetComponents<BeltInputController>());
                }
            }
        }

        [Fact]
        public void Attach_GuestsToolGoesOnItsBeltOnBothClients()
        {
            // Item 23 is the compass, as the assertion's name shows. Give puts it in the guest's
            // hand, and Press triggers the belt input.
            host.Give(guest, 23);
            host.Press(guest);

            AssertOnBelt(guest, "Compass#3");
            foreach (Player client in clients)
                Assert.True(host.ItemOf(client, "Compass#3").rig.isKinematic);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void Remove_PutsTheToolBackInHandAndSlot(int owner)
        {
            // Owner 0 is the host's client and 1 the guest. The first press attaches the lantern
            // (42) and the second removes it.
            host.Give(clients[owner], 42);
            host.Press(clients[owner]);
            host.Press(clients[owner]);

            AssertHeld(clients[owner], "Lantern#3");
            foreach (Player client in clients)
            {
                // Slot 0 holds item 42 again on both clients.
                Assert.Equal(42, host.CharacterOf(client, clients[owner]).player.GetItemSlot(0).prefab.itemID);
                Assert.True(Host.Visible(host.ItemOf(client, "Lantern#3")));
            }
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void Drop_PutsTheBeltToolDownWhereTheOwnerLastLived(bool zombify, bool lastLivingKnown)
        {
            host.Give(guest, 15);
            host.Press(guest);
            // The guest dies with or without a known last living position; zombify selects how it
            // dies.
            host.Die(guest, zombify, lastLivingKnown ? new Vector3(4, 2, 7) : null);

            // Without a last living position the guest's Center, (20, 0, 0), is used.
            Vector3 expected = lastLivingKnown ? new Vector3(4, 2.5f, 7) : new Vector3(20, 0.5f, 0);
            foreach (Player client in clients)
            {
                Item item = host.ItemOf(client, "Bugle#3");
                // The expected point is 0.5 above the position used, so (4, 2, 7) gives (4, 2.5,
                // 7). Comparing two-decimal text tolerates float error.
                Assert.Equal(expected.ToString(), item.transform.position.ToString());
                Assert.True(Host.Visible(item) && Host.Collidable(item));
                Assert.False(item.rig.isKinematic);
                Assert.Null(Belt(client, guest).AttachedItem);
                Assert.Empty(host.BeltVisuals(client, guest));
            }
        }

        [Fact]
        public void Drop_OnlyTheOwnerAsksForIt()
        {
            host.Give(guest, 15);
            host.Press(guest);
            // The death is reported from the host's client, which does not own the guest's
            // character, so the bugle must stay on the belt.
            host.Die(guest, false, null, hostClient);

            AssertOnBelt(guest, "Bugle#3");
        }

        [Fact]
        public void Prompt_ShowsTheLocalPlayersActionInItsLanguageAndGlyph()
        {
            // With an empty hand there is no prompt. Once item 61 is held, the host's own prompt
            // shows, but the guest, who is not the local player there, sees none.
            Assert.Null(host.Prompt(hostClient));
            host.Give(hostClient, 61);
            Assert.Equal("Attach to belt <sprite=5 tint=1>", host.Prompt(hostClient));
            Assert.Null(host.Prompt(guest));

            host.Press(hostClient);
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.French;
            // Switching to non-keyboard glyphs changes the sprite index from 5 to 13.
            host.Glyphs(hostClient, keyboard: false);
            Assert.Equal("Retirer de la ceinture <sprite=13 tint=1>", host.Prompt(hostClient));

            // Past the table's end the prompt falls back to English.
            LocalizedText.CURRENT_LANGUAGE = (LocalizedText.Language)15;
            // A frame is run so the prompt is rebuilt under the new, out-of-range language.
            Frames.Run();
            Assert.Equal("Remove from belt <sprite=13 tint=1>", host.Prompt(hostClient));
        }

        [Theory]
        [InlineData(13)]
        [InlineData(14)]
        [InlineData(15)]
        [InlineData(23)]
        [InlineData(32)]
        [InlineData(42)]
        [InlineData(61)]
        [InlineData(78)]
        [InlineData(12671)]
        public void Visual_ShowsEachToolAtTheAttachmentPointUntilRemoved(ushort id)
        {
            // Each tool entry has an id, a name and an optional child name. The visual is named
            // after the child, or else the tool, plus "(Clone)", as the stub's Instantiate names a
            // copy.
            var tool = Host.Tools.Single(t => t.id == id);
            host.Give(hostClient, id);
            host.Press(hostClient, gamepad: true);

            foreach (Player client in clients)
            {
                Assert.Equal(new[] { (tool.child ?? tool.name) + "(Clone)" }, host.BeltVisuals(client, hostClient));
                Transform visual = Belt(client, hostClient).AttachmentPoint.Cast<Transform>().Single();
                // The == operator compares within the stub's small tolerance, unlike Assert.Equal
                // on the struct.
                Assert.True(visual.localPosition == Vector3.zero);
                // At least one renderer of the visual must be enabled.
                Assert.Contains(visual.GetComponentsInChildren<Renderer>(), r => r.enabled);
                Assert.False(Host.Collidable(visual));
            }

            host.Press(hostClient, gamepad: true);
            AssertHeld(hostClient, tool.name + "#3");
        }

        [Theory]
        [InlineData(Host.RopeID)]
        [InlineData(0)]
        public void Attach_RefusesAnUnsupportedToolOrAnEmptyHand(ushort held)
        {
            // Id 0 stands for an empty hand; the rope is a tool the belt does not accept.
            if (held != 0) host.Give(hostClient, held);
            host.Press(hostClient);

            foreach (Player client in clients)
            {
                Assert.Null(Belt(client, hostClient).AttachedItem);
                // The slot stays filled exactly when something was given, so a refusal leaves the
                // hand as it was.
                Assert.Equal(held != 0, !host.CharacterOf(client, hostClient).player.GetItemSlot(0).IsEmpty());
            }
        }

        [Fact]
        public void Load_LeavesAToolOffWhenItsVisualIsMissing()
        {
            // This replaces the constructor's host with one missing the visual for 14, the
            // binoculars. The attach is then refused and the item stays in hand.
            Start(withoutVisual: 14);
            host.Give(hostClient, 14);
            host.Press(hostClient);

            Assert.Contains("[Error  :Scout Utility Belt] [ScoutUtilityBelt] Binoculars Mesh not found!", log.ToString());
            Assert.Contains("Item visual prefab is not loaded! ID: 14", log.ToString());
            AssertHeld(hostClient, "Binoculars#3");
        }

        [Fact]
        public void Input_OnlyMovesTheLocalPlayersCharacter()
        {
            host.Give(guest, 23);
            // The guest holds the compass, but the host's client presses, so the guest's compass
            // must stay in hand.
            host.Press(hostClient);

            AssertHeld(guest, "Compass#3");
        }

        [Theory]
        [InlineData("no free slot")]
        [InlineData("hands full on the host")]
        public void Remove_RejectedByTheHostMayBeAskedAgain(string reason)
        {
            host.Give(guest, 32);
            host.Press(guest);
            Character hostsCopy = host.CharacterOf(hostClient, guest);
            // There are two ways to make the host refuse: fill every slot of the guest, or show
            // the guest's character on the host's copy holding the flare already.
            if (reason == "no free slot") host.Fill(guest);
            else hostsCopy.data.currentItem = host.ItemOf(hostClient, "Flare#3");

            host.Press(guest);
            Assert.Contains("Remove request rejected!", log.ToString());
            Assert.All(clients, client => Assert.NotNull(Belt(client, guest).AttachedItem));

            // Undoing the cause, then pressing again, must succeed, so a rejection leaves no state
            // that blocks a later request.
            if (reason == "no free slot") host.Empty(guest, 0);
            else hostsCopy.data.currentItem = null;
            host.Press(guest);
            AssertHeld(guest, "Flare#3");
        }

        [Fact]
        public void Remove_HandsFilledAfterTheHostApprovedLeaveTheToolOnTheBeltToAskAgain()
        {
            host.Give(hostClient, 32);
            host.Press(hostClient);
            // The host approves at once; its completion arrives after the host has taken a bugle.
            PhotonNetwork.RunAs(hostClient, () => Belt(hostClient, hostClient).TryRemoveItem());
            host.Give(hostClient, 15);

            // Slot 0 staying empty shows that the flare was not pushed into the inventory.
            Assert.All(clients, client => Assert.True(host.CharacterOf(client, hostClient).player.GetItemSlot(0).IsEmpty()));
            // Slot 1 is emptied, which the test treats as the bugle's slot, so the second removal
            // can succeed.
            host.Empty(hostClient, 1);
            host.Press(hostClient);
            AssertHeld(hostClient, "Flare#3");
        }

        [Fact]
        public void Remove_IgnoresARequestFromAnotherPlayer()
        {
            host.Give(guest, 32);
            host.Press(guest);

            int itemViewID = host.ItemOf(hostClient, "Flare#3").photonView.ViewID;
            // The host's client sends the remove request for the guest's character with the
            // flare's view id, posing as a player who does not own it.
            PhotonNetwork.RunAs(hostClient, () => host.CharacterOf(hostClient, guest).photonView
                .RPC("RPCA_RequestRemoveItemFromBelt", RpcTarget.MasterClient, itemViewID));
            // Two frames give the request and any reply time to be delivered.
            Frames.Run(2);

            AssertOnBelt(guest, "Flare#3");
        }
    }
}
