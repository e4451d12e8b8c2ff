// Stand-in for Unity's uGUI (UnityEngine.UI) Graphic, Image, RawImage and Canvas (Unity is not on this machine). They hold values; nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
    }
}
