// Stand-in for the Unity engine (UnityEngine): IMGUI skeleton types, filled in by their owner.
namespace UnityEngine
{
    public partial class GUIStyle { }
    public partial class GUIContent { }
    public partial class Font : Object { }
}
