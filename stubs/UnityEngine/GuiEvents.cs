// Stand-in for the Unity engine: IMGUI events, the per-frame GUI passes and the record of drawn controls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; private set; }
        private static readonly List<Event> Queue = new List<Event>();

        public EventType type;
        public int button;
        public KeyCode keyCode;
        public Vector2 delta;
        internal Vector2 screenPoint;

        // In GUI coordinates of the code reading it: through GUI.matrix and the open scroll views.
        public Vector2 mousePosition
        {
            get => GUIUtility.ScreenToGUIPoint(screenPoint);
            set => screenPoint = GUIUtility.GUIToScreenPoint(value);
        }

        public void Use() => type = EventType.Used;

        // Host side: the event (mousePosition in screen GUI coordinates, y from the top) is handled
        // in the next frame's GUI passes, between Layout and Repaint.
        public static void Enqueue(Event e) => Queue.Add(e);

        internal bool IsMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.ScrollWheel;

        internal static void RunPasses(Action onGui)
        {
            Event[] queued = Queue.ToArray();
            Queue.Clear();
            Pass(new Event { type = EventType.Layout }, onGui);
            foreach (Event e in queued)
            {
                if (e.IsMouse) Input.SetMousePosition(new Vector3(e.screenPoint.x, Screen.height - e.screenPoint.y, 0f));
                bool release = e.type == EventType.MouseUp;
                Pass(e, onGui);
                if (release) GUI.hot = null;
            }
            GUIRecorder.recording = new List<GUIRecorder.Control>();
            Pass(new Event { type = EventType.Repaint }, onGui);
            GUIRecorder.LastPass = GUIRecorder.recording;
            GUIRecorder.recording = null;
            current = null;
            GUIUtility.Reset();
        }

        private static void Pass(Event e, Action onGui)
        {
            if (!e.IsMouse) e.screenPoint = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            GUIUtility.Reset();
            GUI.color = Color.white;
            GUI.enabled = true;
            GUI.buttonIndex = 0;
            current = e;
            try { onGui(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    public static class GUIRecorder
    {
        public class Control
        {
            public string Kind, Text;
            public Rect ScreenRect;
            public bool Enabled;
            public override string ToString() =>
                $"{Kind} \"{Text}\" at ({ScreenRect.x:0},{ScreenRect.y:0}) size {ScreenRect.width:0}x{ScreenRect.height:0}{(Enabled ? "" : " (disabled)")}";
        }

        // The labels and buttons of the last frame's Repaint pass, in drawing order.
        public static List<Control> LastPass { get; internal set; } = new List<Control>();
        internal static List<Control> recording;

        internal static void Record(string kind, string text, Rect rect)
        {
            if (recording == null) return;
            Rect screen = GUIUtility.ToScreen(rect);
            if (GUIUtility.Clipped(ref screen)) return;
            recording.Add(new Control { Kind = kind, Text = text ?? "", ScreenRect = screen, Enabled = GUI.enabled });
        }
    }

    public static class GUIUtility
    {
        // Open scroll views: the offset they add to local points and their visible screen area.
        private static readonly List<(Vector2 offset, Rect visible)> Clips = new List<(Vector2, Rect)>();
        private static Vector2 Offset => Clips.Count > 0 ? Clips[Clips.Count - 1].offset : Vector2.zero;

        internal static void Reset()
        {
            Clips.Clear();
            GUI.matrix = Matrix4x4.identity;
        }

        public static void RunPasses(Action invokeOnGuiOnAll) => Event.RunPasses(invokeOnGuiOnAll);

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.matrix.MultiplyPoint3x4(guiPoint + Offset);
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(screenPoint) - Offset;

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) => AroundPivot(Matrix4x4.RotateZ(angle), pivotPoint);
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) => AroundPivot(Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1f)), pivotPoint);

        private static void AroundPivot(Matrix4x4 m, Vector2 pivot)
        {
            Vector2 p = pivot + Offset;
            GUI.matrix = Matrix4x4.Translate(p) * m * Matrix4x4.Translate(-p) * GUI.matrix;
        }

        // Bounding box on screen of a rect in the current GUI coordinates.
        internal static Rect ToScreen(Rect r)
        {
            Vector2 a = GUIToScreenPoint(r.min), b = GUIToScreenPoint(r.max);
            Vector2 c = GUIToScreenPoint(new Vector2(r.xMin, r.yMax)), d = GUIToScreenPoint(new Vector2(r.xMax, r.yMin));
            return Rect.MinMaxRect(Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)),
                Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)), Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y)));
        }

        // Cuts a screen rect to the open scroll view's visible area; true when nothing is left.
        internal static bool Clipped(ref Rect screen)
        {
            if (Clips.Count == 0) return false;
            Rect v = Clips[Clips.Count - 1].visible;
            if (!v.Overlaps(screen)) return true;
            screen = Rect.MinMaxRect(Mathf.Max(v.xMin, screen.xMin), Mathf.Max(v.yMin, screen.yMin), Mathf.Min(v.xMax, screen.xMax), Mathf.Min(v.yMax, screen.yMax));
            return false;
        }

        // The current event's point lies in the rect and in the visible part of the open scroll view.
        internal static bool Hit(Rect r)
        {
            Event e = Event.current;
            return r.Contains(e.mousePosition) && (Clips.Count == 0 || Clips[Clips.Count - 1].visible.Contains(e.screenPoint));
        }

        internal static void PushClip(Rect position, Vector2 contentOrigin)
        {
            Rect visible = ToScreen(position);
            if (Clipped(ref visible)) visible = new Rect(visible.x, visible.y, 0f, 0f);
            Clips.Add((Offset + position.position - contentOrigin, visible));
        }

        internal static void PopClip()
        {
            if (Clips.Count > 0) Clips.RemoveAt(Clips.Count - 1);
        }
    }
}
