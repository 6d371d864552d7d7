// Stand-in for the Unity engine (UnityEngine): skeleton types, filled in by their owners.
namespace UnityEngine
{
    public partial class Object { }
    public partial class ScriptableObject : Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class GameObject : Object { }
    public partial class Transform : Component { }
    public partial struct Vector3 { }
    public partial struct Vector2 { }
    public partial struct Quaternion { }
    public partial struct Color { }
    public partial struct Rect { }
    public partial struct Bounds { }
    public partial class ParticleSystem : Component { }
    public partial class Renderer : Component { }
    public partial class LineRenderer : Renderer { }
    public partial class MeshRenderer : Renderer { }
    public partial class Light : Behaviour { }
    public partial class Material : Object { }
    public partial class MaterialPropertyBlock { }
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Sprite : Object { }
    public partial class Mesh : Object { }
    public partial class Camera : Behaviour { }
    public partial class Collider : Component { }
    public partial class AssetBundle : Object { }
    public partial class Animator : Behaviour { }
    public partial class AnimationCurve { }
    public enum KeyCode { None = 0 }
}
namespace UnityEngine.Rendering { }
