// Plain stand-in for Unity's UI, text, input and immediate-mode GUI as far as the mod calls them, written for this build.
// It is not Unity's code: UI components keep their values, the keyboard is pressed by the host, and GUI/GUILayout
// record what a window draws as text lines instead of rendering it.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic { }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, G,
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();

        // Host: the key reads as pressed until the end of the next frame.
        public void Press(Key key) => this[key].wasPressedThisFrame = true;

        internal void EndFrame()
        {
            foreach (var k in keys.Values)
                k.wasPressedThisFrame = false;
        }
    }
}

namespace UnityEngine
{
    // Records what is drawn: one line per label, the labels of a horizontal group joined on one line, a window as its
    // title in brackets followed by its lines indented. GUI.Drawn is cleared each frame before OnGUI.
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static List<string> Drawn { get; } = new List<string>();

        internal static int indent, horizontal;
        internal static List<string> row = new List<string>();

        internal static void NewFrame()
        {
            Drawn.Clear();
            row.Clear();
            indent = horizontal = 0;
        }

        internal static void Add(string text)
        {
            if (horizontal > 0)
                row.Add(text);
            else
                Drawn.Add(new string(' ', indent * 2) + text);
        }

        // Dragging needs a mouse; nothing is drawn.
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            GUI.Add($"[{text}]");
            GUI.indent++;
            try { func(id); }
            finally { GUI.indent--; }
            return screenRect;
        }

        public static void Label(string text) => GUI.Add(text);

        public static void BeginHorizontal()
        {
            if (GUI.horizontal++ == 0)
                GUI.row.Clear();
        }

        public static void EndHorizontal()
        {
            if (GUI.horizontal > 0 && --GUI.horizontal == 0)
                GUI.Add(string.Join(" | ", GUI.row));
        }
    }
}
