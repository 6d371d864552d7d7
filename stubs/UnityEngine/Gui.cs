// Stand-in for the Unity engine: the immediate-mode GUI controls.
namespace UnityEngine
{
    public static class GUI
    {
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white;
        public static bool enabled = true;
        public static GUISkin skin { get; } = new GUISkin();

        // The pressed button: its order among the pass's buttons, caption and screen rect.
        internal static (int index, string text, Rect rect)? hot;
        internal static int buttonIndex;

        public static void Label(Rect position, string text, GUIStyle style) => GUIRecorder.Record("Label", style.Visible(text), position);

        /// <summary>
        /// Draws nothing, whereas Unity renders the texture into the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content?.text, style);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            int index = buttonIndex++;
            text = style.Visible(text);
            Event e = Event.current;
            if (e == null) return false;
            if (e.type == EventType.Repaint) GUIRecorder.Record("Button", text, position);
            if (!enabled || e.button != 0) return false;
            Rect screen = GUIUtility.ToScreen(position);
            if (e.type == EventType.MouseDown && GUIUtility.Hit(position))
            {
                hot = (index, text, screen);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && hot is var (i, t, r) && (i == index && t == text || r == screen))
            {
                hot = null;
                e.Use();
                return GUIUtility.Hit(position);
            }
            return false;
        }

        // Wheel events over the view scroll it 20 points per unit; then its content is drawn offset and clipped.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && enabled && GUIUtility.Hit(position))
            {
                scrollPosition += e.delta * 20f;
                e.Use();
            }
            // The two alwaysShow flags are ignored and no scrollbars are drawn or handled, unlike
            // Unity, which draws them and lets them be dragged.
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            GUIUtility.PushClip(position, viewRect.position + scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView() => GUIUtility.PopClip();
    }
}
