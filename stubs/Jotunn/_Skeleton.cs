// Replacement for the Jotunn modding library: skeleton types, filled in by their owner.
using System;
namespace Jotunn { public partial class Main { public const string ModGuid = "com.jotunn.jotunn"; } }
namespace Jotunn.Managers
{
    public partial class PrefabManager { }
    public partial class PieceManager { }
    public partial class ItemManager { }
    public partial class CreatureManager { }
    public partial class LocalizationManager { }
    public partial class GUIManager { }
}
namespace Jotunn.Entities
{
    public partial class CustomStatusEffect { }
    public partial class CustomPiece { }
    public partial class CustomItem { }
    public partial class CustomCreature { }
    public partial class CustomPrefab { }
    public partial class CustomLocalization { }
}
namespace Jotunn.Configs
{
    public partial class RequirementConfig { }
    public partial class PieceConfig { }
    public partial class ItemConfig { }
    public partial class CreatureConfig { }
}
namespace Jotunn.Utils
{
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    public static partial class AssetUtils { }
}
namespace Jotunn.Extensions { }
