// Stand-in for the game (Valheim): skeleton types, filled in by their owners.
using UnityEngine;
public partial class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0 }
}
public partial class ZNetView : MonoBehaviour { }
public partial class Piece : MonoBehaviour
{
    public void Awake() { }
}
public partial class ItemDrop : MonoBehaviour
{
    public partial class ItemData
    {
        public partial class SharedData { }
    }
}
public partial struct ZDOID { }
public interface Hoverable { }
public interface Interactable { }
public partial class Game : MonoBehaviour
{
    public void Pause() { }
    public void Unpause() { }
}
public partial class ZRoutedRpc { }
public partial class Localization { }
public partial class Inventory { }
