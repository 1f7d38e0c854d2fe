// Stand-in for TextMesh Pro (TMPro): TMP_Text keeps its string and colour; the types named only in `using static` lines are empty.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_FontAsset : Object { }

    public partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_text = "";
        public virtual string text { get { return m_text; } set { m_text = value ?? ""; } }
        public TMP_FontAsset font;
        public float fontSize = 36f;
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TMP_Sprite { }
    public partial class TMP_Character { }
    public partial struct TMP_LinkInfo { }
    public partial struct TMP_PageInfo { }
    public partial class TMP_Glyph { }
}
