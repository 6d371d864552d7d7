namespace Norns
{
    public static class XpSystem
    {
        public static void Message(Player player, string text) { }
        public static void CheckMilestones(Player player) { }
    }
    public static class XpPopup
    {
        public static void Draw() { }
        public static void Shutdown() { }
    }
    public static class XpPatches
    {
        public static void AwardLocal(UnityEngine.Vector3 pos, int xp, string contributors, string enemyDescriptor, int nativeBiome, bool remote) { }
    }
}
