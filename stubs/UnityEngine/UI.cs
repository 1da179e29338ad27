// Stand-in for the Unity engine's UI components (UnityEngine.UI.dll): they hold their values;
// nothing is drawn.
namespace UnityEngine.UI;

public class Graphic : MonoBehaviour
{
    public Color color = Color.white;
    public bool raycastTarget = true;
}

public class Text : Graphic
{
    public string text = "";
    public Font font;
    public int fontSize = 14;
    public TextAnchor alignment = TextAnchor.UpperLeft;
    public bool supportRichText = true;
    public HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Wrap;
}

public class Image : Graphic
{
    public Sprite sprite;
}

public class Selectable : MonoBehaviour
{
    public bool interactable = true;
}

public class Button : Selectable { }
