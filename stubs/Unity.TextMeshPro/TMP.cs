// Stand-in for TextMesh Pro's Unity.TextMeshPro assembly: the text components.
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        public virtual string text { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
