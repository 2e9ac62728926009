/*
 * Shows an attach or remove hint for the belt on the local player's HUD. The hint is a copy of the
 * game's existing item prompt, made lazily in Update, then kept in sync each frame. It shows
 * remove text while something is attached, attach text only while a supported item is held, and is
 * hidden otherwise. The text follows the current game language, and the icon follows the sprite
 * asset the copied icon uses.
 */
using TMPro;
using UnityEngine;

namespace MivaRo.ScoutUtilityBelt;

public class BeltPromptController : MonoBehaviour
{
    private Character character;
    private ScoutUtilityBeltController beltController;
    private GameObject promptObject;
    private TextMeshProUGUI promptText;
    private TextMeshProUGUI iconText;

    private const string KeyboardIcon = "<sprite=5 tint=1>";
    private const string GamepadIcon = "<sprite=13 tint=1>";

    /// <summary>
    /// Indexed by the integer value of the current language, so these 15 entries follow that enum's
    /// order; RemoveTranslations uses the same order.
    /// </summary>
    private static readonly string[] AttachTranslations = new[]
    {
        "Attach to belt",        // English
        "Attacher à la ceinture", // French
        "Fissa alla cintura",    // Italian
        "Am Gürtel befestigen",  // German
        "Sujetar al cinturón",   // Spanish (ES)
        "Sujetar al cinturón",   // Spanish
        "Prender ao cinto",      // Portuguese
        "Закрепить на поясе",    // Russian
        "Закріпити на поясі",    // Ukrainian
        "固定到腰带",            // Chinese
        "固定到腰帶",            // Taiwanese (ZH-TW)
        "ベルトに装着",          // Japanese
        "벨트에 장착",           // Korean
        "Przypnij do pasa",      // Polish
        "Kemerine tak"          // Turkish
    };

    private static readonly string[] RemoveTranslations = new[]
    {
        "Remove from belt",        // English
        "Retirer de la ceinture",  // French
        "Rimuovi dalla cintura",   // Italian
        "Vom Gürtel entfernen",    // German
        "Quitar del cinturón",     // Spanish (ES)
        "Quitar del cinturón",     // Spanish
        "Remover do cinto",        // Portuguese
        "Снять с пояса",           // Russian
        "Зняти з пояса",           // Ukrainian
        "从腰带取下",              // Chinese
        "從腰帶取下",              // Taiwanese (ZH-TW)
        "ベルトから外す",          // Japanese
        "벨트에서 제거",           // Korean
        "Odepnij od pasa",         // Polish
        "Kemerden çıkar"          // Turkish
    };

    private static string GetLocalizedPrompt(bool remove)
    {
        // Out-of-range values fall back to entry 0. With 15 entries, a language value of 15 or -1
        // yields the English text.
        int language = (int)LocalizedText.CURRENT_LANGUAGE;
        var translations = remove ? RemoveTranslations : AttachTranslations;
        if (language < 0 || language >= translations.Length)
        {
            language = 0; // fallback to English
        }
        return translations[language];
    }

    /// <summary>
    /// Can be called again; each call replaces both references.
    /// </summary>
    public void Initialize(Character character, ScoutUtilityBeltController beltController)
    {
        this.character = character;
        this.beltController = beltController;
    }

    private void Update()
    {
        if (character == null || beltController == null)
        {
            return;
        }

        // Only show for local player
        if (!character.IsLocal)
        {
            SetPromptVisible(false);
            return;
        }

        // CreatePrompt leaves promptObject null when the GUI or the template prompt is not found,
        // so this retries every frame until it succeeds.
        if (promptObject == null)
        {
            CreatePrompt();
        }

        if (promptObject == null)
        {
            return;
        }

        UpdatePrompt();
    }

    private void CreatePrompt()
    {
        if (GUIManager.instance == null)
        {
            return;
        }

        Transform guiRoot = GUIManager.instance.transform;

        // Find ItemPromptLayout
        Transform itemPromptLayout = FindDeepChild(guiRoot, "ItemPromptLayout");
        if (itemPromptLayout == null)
        {
            return;
        }

        // Find existing ItemPrompt to clone
        Transform itemPromptMain = FindDeepChild(itemPromptLayout, "ItemPromptMain");
        if (itemPromptMain == null)
        {
            return;
        }

        // Clone to preserve the existing prompt's look
        promptObject = Instantiate(itemPromptMain.gameObject, itemPromptMain.parent);
        promptObject.name = "ItemPromptBelt";

        // Get prompt text component
        promptText = promptObject.GetComponent<TextMeshProUGUI>();

        // Icon lives in a child; use its child's TextMeshProUGUI directly
        Transform iconContainer = FindDeepChild(promptObject.transform, "UI_InputIcon");
        if (iconContainer != null)
        {
            iconText = iconContainer.GetComponentInChildren<TextMeshProUGUI>();
        }

        // Without both text components the copy cannot be updated. It is destroyed and
        // promptObject reset to null, which makes Update try again next frame.
        if (promptText == null || iconText == null)
        {
            Destroy(promptObject);
            promptObject = null;
        }
        else
        {
            // Starts hidden; UpdatePrompt decides visibility from then on.
            promptObject.SetActive(false);
        }
    }

    private void UpdatePrompt()
    {
        if (promptText == null || iconText == null || beltController == null || character == null)
        {
            return;
        }

        // Determine what action to offer
        if (beltController.AttachedItem != null)
        {
            // Belt is occupied — offer removal
            promptText.text = GetLocalizedPrompt(remove: true);
            // The remove hint shows whatever is held, matching the input controller, which removes
            // first whenever the belt is occupied.
            SetPromptVisible(true);
        }
        else
        {
            // Belt is empty — offer attachment if holding a valid item
            Item currentItem = character.data.currentItem;
            // Uses the same ID set as the input controller's attach check, so the hint appears
            // only when a press would attempt an attach.
            if (currentItem == null || !IsSupportedItem(currentItem.itemID))
            {
                SetPromptVisible(false);
                return;
            }

            promptText.text = GetLocalizedPrompt(remove: false);
            SetPromptVisible(true);
        }

        // Reached only while the prompt is visible; the hidden path returns above.
        UpdateIcon();
    }

    private void UpdateIcon()
    {
        if (iconText == null)
        {
            return;
        }

        // Detect input device by sprite asset name
        string spriteAssetName = iconText.spriteAsset != null
            ? iconText.spriteAsset.name.ToLowerInvariant()
            : "";

        // A missing sprite asset gives an empty name, which counts as gamepad.
        bool isKeyboard = spriteAssetName.Contains("keyboard");

        iconText.text = isKeyboard ? KeyboardIcon : GamepadIcon;
    }

    private void SetPromptVisible(bool visible)
    {
        // Skips SetActive when the object is already in the wanted state.
        if (promptObject != null && promptObject.activeSelf != visible)
        {
            promptObject.SetActive(visible);
        }
    }

    private static bool IsSupportedItem(ushort itemID)
    {
        // Only these item IDs can be attached to the belt
        return itemID == 13 || itemID == 14 || itemID == 15 || itemID == 23 || itemID == 32 || itemID == 42 || itemID == 61 || itemID == 78 ||
               (Plugin.MikuFumoItemID != 0 && itemID == Plugin.MikuFumoItemID);
    }

    /// <summary>
    /// Depth-first, checking each child before its descendants, and returns the first match or
    /// null.
    /// </summary>
    private static Transform FindDeepChild(Transform parent, string childName)
    {
        foreach (Transform child in parent)
        {
            if (child.name == childName)
            {
                return child;
            }

            Transform result = FindDeepChild(child, childName);
            if (result != null)
            {
                return result;
            }
        }
        return null;
    }

    /// <summary>
    /// The copy sits under the GUI, not under this object, so it must be destroyed here or it would
    /// outlive the component.
    /// </summary>
    private void OnDestroy()
    {
        if (promptObject != null)
        {
            Destroy(promptObject);
        }
    }
}
