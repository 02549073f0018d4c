// Stand-in for TextMeshPro (TMPro, shipped with the Unity engine): plain working replacement for running the plug-in outside the game.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        /// <summary>Set by the host: whether the font carries the Hangul syllables (U+AC00..U+D7A3).</summary>
        public bool hasHangul;

        /// <summary>ASCII is always present; Hangul syllables when hasHangul is set; nothing else.</summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
            => character < 0x80 || (hasHangul && character >= 0xAC00 && character <= 0xD7A3);
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        public TMP_FontAsset font { get; set; }
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
