// Stand-in for the BepInEx plug-in loader: skeleton types, filled in by their owner.
using System;
namespace BepInEx
{
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }
    public partial class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }
}
namespace BepInEx.Configuration
{
    public partial class ConfigFile { }
    public partial class ConfigEntry<T> { }
    public partial struct KeyboardShortcut { }
}
namespace BepInEx.Logging { public partial class ManualLogSource { } }
namespace BepInEx.Bootstrap { public static partial class Chainloader { } }
public partial class ConfigurationManagerAttributes { }
