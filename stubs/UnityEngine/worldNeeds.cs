// Stand-in for the Unity engine: CanvasGroup, needed by the game stand-in's Hud (added by helper "world").
namespace UnityEngine
{
    public partial class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}
