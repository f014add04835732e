    public class Character : UnityEngine.MonoBehaviour {}
    public class Luggage : UnityEngine.MonoBehaviour {}
    public class WindChillZone : UnityEngine.MonoBehaviour {}
    public class JungleVine : UnityEngine.MonoBehaviour {}
    public class PeakHandler : UnityEngine.MonoBehaviour {}
    public class ItemSlot : UnityEngine.MonoBehaviour {}
    public class CharacterClimbing : UnityEngine.MonoBehaviour {}
    public class WaterZone : UnityEngine.MonoBehaviour {}
    public class Rope : UnityEngine.MonoBehaviour {}
    public class InventoryItemUI : UnityEngine.MonoBehaviour {}
    public class CustomizationOption : UnityEngine.MonoBehaviour {}
    public class CharacterMovement : UnityEngine.MonoBehaviour {}
    public class CharacterBackpackHandler : UnityEngine.MonoBehaviour {}
    public class SpecialDayZone : UnityEngine.MonoBehaviour {}
    public class Scoutmaster : UnityEngine.MonoBehaviour {}
    public class BackpackOnBackVisuals : UnityEngine.MonoBehaviour {}
    public class VineShooter : UnityEngine.MonoBehaviour {}
    public class StormVisual : UnityEngine.MonoBehaviour {}
    public class FootStepPlayer : UnityEngine.MonoBehaviour {}
    public class Customization : UnityEngine.MonoBehaviour {}
    public class Capybara : UnityEngine.MonoBehaviour {}
    public class Campfire : UnityEngine.MonoBehaviour {}
    public class Bonkable : UnityEngine.MonoBehaviour {}
    public class BackpackWheel : UnityEngine.MonoBehaviour {}
    public class PeakSequence : UnityEngine.MonoBehaviour {}
    public class Parasol : UnityEngine.MonoBehaviour {}
    public class MainMenuPageHandler : UnityEngine.MonoBehaviour {}
    public class MainMenuMainPage : UnityEngine.MonoBehaviour {}
    public class Glider : UnityEngine.MonoBehaviour {}
    public class FakeItem : UnityEngine.MonoBehaviour {}
    public class ChildMaterialSwapper : UnityEngine.MonoBehaviour {}
    public class CharacterVoiceHandler : UnityEngine.MonoBehaviour {}
    public class CharacterInteractible : UnityEngine.MonoBehaviour {}
    public class AmuletBase : UnityEngine.MonoBehaviour {}
    public class StormAudio : UnityEngine.MonoBehaviour {}
    public class SpecialDayManager : UnityEngine.MonoBehaviour {}
    public class SettingsUICell : UnityEngine.MonoBehaviour {}
    public class RopeBoneVisualizer : UnityEngine.MonoBehaviour {}
    public class NetworkConnector : UnityEngine.MonoBehaviour {}
    public class Lava : UnityEngine.MonoBehaviour {}
    public class FogConfig : UnityEngine.MonoBehaviour {}
    public class RunManager : UnityEngine.MonoBehaviour {}
    public class Player : UnityEngine.MonoBehaviour {}
    public class Item : UnityEngine.MonoBehaviour { public class ItemUIData {} }
    public class MapHandler : UnityEngine.MonoBehaviour { public class MapSegment {} }
    public class CharacterAfflictions : UnityEngine.MonoBehaviour { public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web } }
    public class Biome : UnityEngine.MonoBehaviour { public enum BiomeType { Shore, Tropics, Alpine, Volcano, Colony, Peak, Mesa, Roots, Desert, Caldera, Gloom, Thermalia } }
    public class BackpackWheelSlice : UnityEngine.MonoBehaviour { public struct SliceData {} }
    public class Snowball : UnityEngine.MonoBehaviour { public enum ContactType { None } }
    public class ItemComponent : Photon.Pun.MonoBehaviourPun { public virtual void OnEnable() {} public virtual void OnDisable() {} public virtual void OnInstanceDataSet() {} }
    public class RespawnChest : Luggage {}
    public class Quicksave {}
    public class ItemInstanceData {}
    public enum SpawnPool { None }
    public enum Rarity { Common }
    public interface IInteractible {}
    public class BackpackSlot : ItemSlot {}
    public class BackpackReference {}
    public class Backpack : Item {}
    public class NetworkingUtilities {}
    public class LocalizedText : UnityEngine.MonoBehaviour {}
    public class CharacterCustomizationData {}
    public class DrawPool {}
    public static class HelperFunctions {}
    public enum Segment { Beach }
    public static class GlobalEvents {}
    public static class ItemDatabase {}
    public static class LootData {}
    public static class PlayerHandler {}

namespace Peak
{
    public class VoidBiome : UnityEngine.MonoBehaviour {}
    public class ScoutStatue : UnityEngine.MonoBehaviour {}
}

namespace Peak.Network
{
    public class _PeakNetwork {}
}

namespace Peak.Afflictions
{
    public class _PeakAfflictions {}
}

namespace Zorro.Core
{
    public class _ZorroCore {}
}

namespace Zorro.ControllerSupport
{
    public interface INavigationContainer {}
}
