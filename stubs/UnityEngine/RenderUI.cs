// Stand-in for Unity's text mesh, canvas group and uGUI graphics (UnityEngine.UI). They keep the
// values they are given and draw nothing.
namespace UnityEngine {
  public enum TextAnchor { MiddleCenter = 4 }
  public class TextMesh : Component {
    public string text { get; set; } = "";
    public int fontSize { get; set; }
    public float characterSize { get; set; } = 1f;
    public TextAnchor anchor { get; set; }
    public Color color { get; set; } = Color.white;
  }
  public sealed class CanvasGroup : Behaviour {
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
  }
}
namespace UnityEngine.UI {
  public abstract class Graphic : MonoBehaviour {
    public virtual Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
  }
  public class Image : Graphic {}
  public class Outline : MonoBehaviour {
    public Color effectColor { get; set; } = new Color(0, 0, 0, .5f);
    public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
  }
}
