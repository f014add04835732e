namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour {}
    public class BepInPlugin : System.Attribute {}
    public class BepInDependency : System.Attribute {}
    public class PluginInfo {}
}

namespace BepInEx.Configuration
{
    public class ConfigFile {}
    public class ConfigEntry<T> {}
    public class ConfigDescription {}
    public class AcceptableValueList<T> {}
    public class SettingChangedEventArgs : System.EventArgs {}
    public class ConfigDefinition {}
}

namespace BepInEx.Logging
{
    public class ManualLogSource {}
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader {}
}
