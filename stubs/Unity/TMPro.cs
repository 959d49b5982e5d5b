// Stand-in for TextMeshPro's text components: the fields the plugin sets and reads.
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public float fontSize = 18f;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
