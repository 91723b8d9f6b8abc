// Stand-in for Unity's TextMeshPro: a text component holding its text and colour, nothing drawn.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        public string text { get; set; } = "";

        public Color color { get; set; } = Color.white;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
