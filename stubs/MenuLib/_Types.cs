// Stand-in for MenuLib, REPOLib and REPOConfig (other mods the plug-in calls).
// Skeleton: declarations only; members are filled in the files of these folders.
namespace MenuLib
{
    public static class MenuAPI { }
}
namespace MenuLib.MonoBehaviors
{
    public class REPOElement : UnityEngine.MonoBehaviour { }
    public class REPOPopupPage : UnityEngine.MonoBehaviour { public enum PresetSide { Left, Right } }
    public class REPOButton : REPOElement { }
    public class REPOLabel : REPOElement { }
    public class REPOSlider : REPOElement { }
    public class REPOToggle : REPOElement { }
    public class REPOInputField : REPOElement { }
    public class REPOScrollView : UnityEngine.MonoBehaviour { }
}
namespace REPOLib
{
    public static class BundleLoader { }
}
namespace REPOLib.Modules
{
    public static class Items { }
    public static class Upgrades { }
    public static class NetworkPrefabs { }
    public class PlayerUpgrade { }
}
namespace REPOLib.Objects.Databased
{
    // Only the namespace is imported by the plug-in; a namespace of a referenced assembly needs one type.
    public class Databased { }
}
namespace REPOLib.Commands
{
    // Only the namespace is imported by the plug-in; a namespace of a referenced assembly needs one type.
    public sealed class CommandExecutionAttribute : System.Attribute { }
}
namespace REPOConfig
{
    internal static class ConfigMenu { }
}
