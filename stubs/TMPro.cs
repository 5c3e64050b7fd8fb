// Stand-in for TextMeshPro: text components keep their values and draw nothing.
namespace TMPro {
  /// <summary>
  /// Only two of TextMeshPro's many alignment values exist here.
  /// </summary>
  public enum TextAlignmentOptions { Center = 514, BottomRight = 1028 }
  public enum FontStyles { Bold = 1 }
  public class TMP_FontAsset : UnityEngine.Object {}
  public class TextMeshProUGUI : UnityEngine.UI.Graphic {
    public string text { get; set; }
    public TMP_FontAsset font { get; set; }
    public float fontSize { get; set; } = 36f;
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; }
    public UnityEngine.Color outlineColor { get; set; }
    public float outlineWidth { get; set; }
    public bool enableWordWrapping { get; set; } = true;
  }
}
