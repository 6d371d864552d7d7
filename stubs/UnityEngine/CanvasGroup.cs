// Stand-in for the Unity engine: CanvasGroup, used by the game stand-in's Hud.
namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}
