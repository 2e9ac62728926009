/*
 * Plugin entry point that applies the Harmony patches, then starts one coroutine per item that
 * finds a model inside an existing game item and keeps it in a static property. Each coroutine
 * polls the item database every frame until its item exists, takes a named child Transform from
 * that item, and on success calls InitializeAllCharacters. That pass makes sure every character
 * has the belt, prompt and input controllers and re-initializes them, so it runs once for each
 * model that loads. If a child is missing, its property stays null and that coroutine ends without
 * initializing characters.
 */
using System.Collections;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MivaRo.ScoutUtilityBelt
{
    [BepInPlugin("MivaRo.ScoutUtilityBelt", "Scout Utility Belt", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first in Awake so the patches and coroutines can write through it.
        /// </summary>
        internal static ManualLogSource Log;
        private Harmony harmony;

        // World visual prefabs
        internal static Transform BugleVisualPrefab { get; private set; }
        /// <summary>
        /// Each of these refers to a child Transform inside a game item prefab, not to a copy; each
        /// stays null until its loader finds the child.
        /// </summary>
        internal static Transform CompassVisualPrefab { get; private set; }
        internal static Transform FlareVisualPrefab { get; private set; }
        internal static Transform MegaphoneVisualPrefab { get; private set; }
        internal static Transform BinocularsVisualPrefab { get; private set; }
        internal static Transform LanternVisualPrefab { get; private set; }
        internal static Transform PirateCompassVisualPrefab { get; private set; }
        internal static Transform BingBongVisualPrefab { get; private set; }
        internal static Transform MikuFumoVisualPrefab { get; private set; }

        // Registered Miku Fumo item ID.
        internal static ushort MikuFumoItemID { get; private set; }

        /// <summary>
        /// Runs the nine loaders at the same time, so the models can finish in any order.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            harmony = new Harmony("MivaRo.ScoutUtilityBelt");
            // PatchAll applies every Harmony patch class in this assembly.
            harmony.PatchAll();

            Log.LogInfo("Scout Utility Belt loaded!");
            Log.LogInfo("Harmony patches applied!");

            StartCoroutine(LoadCompassVisual());
            StartCoroutine(LoadFlareVisual());
            StartCoroutine(LoadMegaphoneVisual());
            StartCoroutine(LoadBinocularsVisual());
            StartCoroutine(LoadLanternVisual());
            StartCoroutine(LoadPirateCompassVisual());
            StartCoroutine(LoadBugleVisual());
            StartCoroutine(LoadBingBongVisual());
            StartCoroutine(LoadMikuFumoVisual());
        }

        /// <summary>
        /// Only characters that exist at the moment of the call are handled.
        /// </summary>
        private static void InitializeAllCharacters()
        {
            // Called after each model load, so existing characters are initialized again each
            // time; the GetComponent checks in InitializeCharacter keep this from adding duplicate
            // components.
            foreach (Character character in Character.AllCharacters)
            {
                if (character != null)
                    InitializeCharacter(character);
            }
        }

        /// <summary>
        /// Returns at once on null. Otherwise it adds each controller only if it is missing, then
        /// initializes all three. The prompt controller is given the belt controller before the
        /// belt controller's own Initialize runs, and the input controller last.
        /// </summary>
        internal static void InitializeCharacter(Character character)
        {
            if (character == null) return;

            // Reuses an existing belt controller so repeated calls keep one per character.
            ScoutUtilityBeltController beltController = character.GetComponent<ScoutUtilityBeltController>();

            if (beltController == null)
            {
                beltController = character.gameObject.AddComponent<ScoutUtilityBeltController>();
            }

            BeltPromptController promptController = character.GetComponent<BeltPromptController>();

            if (promptController == null)
                promptController = character.gameObject.AddComponent<BeltPromptController>();

            // Receives the same belt controller instance that is initialized on the next step.
            promptController.Initialize(character, beltController);

            beltController.Initialize(character);

            BeltInputController inputController = character.GetComponent<BeltInputController>();

            if (inputController == null)
            {
                inputController = character.gameObject.AddComponent<BeltInputController>();
            }

            // Gets the same belt controller as the prompt controller, so both act on one belt.
            inputController.Initialize(character, beltController);
        }

        private IEnumerator LoadBingBongVisual()
        {
            Item prefab = null;

            // There is no timeout: if the item never appears, this loop yields every frame for as
            // long as the plugin lives.
            while (prefab == null)
            {
                if (ItemDatabase.TryGetItem(13, out Item item))
                    prefab = item;

                // Yields one frame only on a miss, so a found item breaks out of the loop in the
                // same frame.
                if (prefab == null)
                    yield return null;
            }

            Log.LogInfo("Original BingBong item found!");

            // Uses the item's root Transform itself, with no child lookup, unlike the other
            // loaders.
            BingBongVisualPrefab = prefab.transform;

            Log.LogInfo("[ScoutUtilityBelt] BingBong visual prefab loaded!");

            // Each successful load triggers this pass, so characters pick up the models that are
            // ready so far.
            InitializeAllCharacters();
        }

        private IEnumerator LoadBinocularsVisual()
        {
            Item prefab = null;

            while (prefab == null)
            {
 
                if (ItemDatabase.TryGetItem(14, out Item item))
                    prefab = item;

                if (prefab == null)
                    yield return null;
            }
 
            Log.LogInfo("Original Binoculars item found!");

            // Find looks only at direct children, and the name must match exactly.
            Transform visual = prefab.transform.Find("binoculars");

            // On a miss the error is logged, the property stays null and characters are not
            // re-initialized from here.
            if (visual == null)
            {
                Log.LogError("[ScoutUtilityBelt] Binoculars Mesh not found!");
                yield break;
            }

            BinocularsVisualPrefab = visual;

            Log.LogInfo("[ScoutUtilityBelt] Binoculars Mesh loaded!");

            InitializeAllCharacters();
        }

        private IEnumerator LoadBugleVisual()
        {
            Item prefab = null;

            while (prefab == null)
            {
                if (ItemDatabase.TryGetItem(15, out Item item))
                    prefab = item;

                if (prefab == null)
                    yield return null;
            }

            Log.LogInfo("Original Bugle item found!");

            // Same pattern as the other loaders, with item 15 and child "Bugle".
            Transform visual =
                prefab.transform.Find("Bugle");

            if (visual == null)
            {
                Log.LogError("[ScoutUtilityBelt] Bugle visual not found!");
                yield break;
            }

            BugleVisualPrefab = visual;

            Log.LogInfo("[ScoutUtilityBelt] Bugle visual loaded!");

            InitializeAllCharacters();
        }

        private IEnumerator LoadCompassVisual()
        {
            Item prefab = null;

            while (prefab == null)
            {
                if (ItemDatabase.TryGetItem(23, out Item item))
                    prefab = item;

                if (prefab == null)
                    yield return null;
            }

            Log.LogInfo("Original Compass item found!");
 
            // The pirate compass loader also looks for a child named "Compass", but on a different
            // item, so each property gets its own Transform.
            Transform visual = prefab.transform.Find("Compass");
 
            if (visual == null)
            {
                Log.LogError("[ScoutUtilityBelt] Compass visual child not found!");
                yield break;
            }

            CompassVisualPrefab = visual;

            Log.LogInfo("[ScoutUtilityBelt] Compass visual prefab loaded!");

            InitializeAllCharacters();
        }

        private IEnumerator LoadFlareVisual()
        {
            Item prefab = null;

            while (prefab == null)
            {
                if (ItemDatabase.TryGetItem(32, out Item item))
                    prefab = item;

                if (prefab == null)
                    yield return null;
            }

            Log.LogInfo("Original Flare item found!");

            // The megaphone loader also searches for a child named "Mesh", on its own item.
            Transform visual = prefab.transform.Find("Mesh");

            if (visual == null)
            {
                Log.LogError("[ScoutUtilityBelt] Flare Mesh not found!");
                yield break;
            }

            FlareVisualPrefab = visual;

            Log.LogInfo("[ScoutUtilityBelt] Flare Mesh loaded!");

            InitializeAllCharacters();
        }

        private IEnumerator LoadLanternVisual()
        {
            Item prefab = null;

            while (prefab == null)
            {
                if (ItemDatabase.TryGetItem(42, out Item item))
                    prefab = item;

                if (prefab == null)
                    yield return null;
            }

            Log.LogInfo("Original Lantern item found!");

            // The child name here differs from the item label used in the log lines.
            Transform visual = prefab.transform.Find("GasLantern");

            if (visual == null)
            {
                Log.LogError("[ScoutUtilityBelt] GasLantern not found!");
                yield break;
            }

            LanternVisualPrefab = visual;

            Log.LogInfo("[ScoutUtilityBelt] Lantern visual loaded!");

            InitializeAllCharacters();
        }

        private IEnumerator LoadMegaphoneVisual()
        {
            Item prefab = null;

            while (prefab == null)
            {
                if (ItemDatabase.TryGetItem(78, out Item item))
                    prefab = item;

                if (prefab == null)
                    yield return null;
            }

            Log.LogInfo("Original Megaphone item found!");

            Transform visual = prefab.transform.Find("Mesh");

            if (visual == null)
            {
                Log.LogError("[ScoutUtilityBelt] Megaphone Mesh not found!");
                yield break;
            }

            MegaphoneVisualPrefab = visual;

            Log.LogInfo("[ScoutUtilityBelt] Megaphone Mesh loaded!");

            InitializeAllCharacters();
        }

        private IEnumerator LoadMikuFumoVisual()
        {
            Item prefab = null;

            while (prefab == null)
            {
                // Uses the same poll-until-found loop as the others, with a much larger item ID.
                if (ItemDatabase.TryGetItem(12671, out Item item))
                    prefab = item;

                if (prefab == null)
                    yield return null;
            }

            // Read from the found item rather than copied from the lookup ID, and set before the
            // child check, so the ID is kept even when the model child is missing.
            MikuFumoItemID = prefab.itemID;
 
            Transform visual =
                prefab.transform.Find("miku");
 
            // Unlike the ID above, the visual stays null on this path.
            if (visual == null)
            {
                Log.LogError("[ScoutUtilityBelt] Miku model child not found!");
                yield break;
            }

            MikuFumoVisualPrefab = visual;

            // Logs the stored ID so it can be checked against the ID used in the lookup.
            Log.LogInfo(
                "[ScoutUtilityBelt] Miku Fumo visual loaded! ID: " +
                MikuFumoItemID
            );

            InitializeAllCharacters();
        }

        private IEnumerator LoadPirateCompassVisual()
        {
            Item prefab = null;

            while (prefab == null)
            {
                if (ItemDatabase.TryGetItem(61, out Item item))
                    prefab = item;

                if (prefab == null)
                    yield return null;
            }

            Log.LogInfo("Original Pirate Compass item found!");

            // Fails on its own: a missing child here leaves only PirateCompassVisualPrefab null,
            // and CompassVisualPrefab is not affected.
            Transform visual = prefab.transform.Find("Compass");

            if (visual == null)
            {
                Log.LogError("[ScoutUtilityBelt] Pirate Compass Mesh not found!");
                yield break;
            }

            PirateCompassVisualPrefab = visual;

            Log.LogInfo("[ScoutUtilityBelt] Pirate Compass visual loaded!");

            // The last loader to run still re-initializes every character, just like the others.
            InitializeAllCharacters();
        }
    }
}
