namespace PEAKLib.Core
{
    public class ModDefinition {}
    public class PeakBundle {}
    public static class BundleLoader {}
}

namespace PEAKLib.Core.Extensions
{
    public static class Extensions {}
}

namespace PEAKLib.Items
{
    public class ModItemComponent : ItemComponent {}
}

namespace PEAKLib.UI
{
    public static class MenuAPI {}
}

namespace PEAKLib.UI.Elements
{
    public class PeakElement : UnityEngine.MonoBehaviour {}
}
