// Stand-in for TextMeshPro (TMPro): a text component holding its text and its sprite asset. Nothing
// is drawn.
namespace TMPro
{
    public class TMP_SpriteAsset : UnityEngine.Object
    {
    }

    public class TextMeshProUGUI : UnityEngine.Component
    {
        public string text;
        public TMP_SpriteAsset spriteAsset;
    }
}
