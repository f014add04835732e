namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic {}
    public class TextMeshProUGUI : TMP_Text {}
    public class TMP_FontAsset : UnityEngine.Object {}
}
