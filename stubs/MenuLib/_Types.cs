// Stand-in for MenuLib, REPOLib and REPOConfig (other mods the plug-in calls).
// Declarations (kind, base type, nested enums); the members are in the other files of these folders.
namespace MenuLib
{
    public static partial class MenuAPI { }
}
namespace MenuLib.MonoBehaviors
{
    public partial class REPOElement : UnityEngine.MonoBehaviour { }
    public partial class REPOPopupPage : UnityEngine.MonoBehaviour { public enum PresetSide { Left, Right } }
    public partial class REPOButton : REPOElement { }
    public partial class REPOLabel : REPOElement { }
    public partial class REPOSlider : REPOElement { }
    public partial class REPOToggle : REPOElement { }
    public partial class REPOInputField : REPOElement { }
    public partial class REPOScrollView : UnityEngine.MonoBehaviour { }
}
namespace REPOLib
{
    public static partial class BundleLoader { }
}
namespace REPOLib.Modules
{
    public static partial class Items { }
    public static partial class Upgrades { }
    public static partial class NetworkPrefabs { }
    public partial class PlayerUpgrade { }
}
namespace REPOLib.Objects.Databased
{
    // Only the namespace is imported by the plug-in; a namespace of a referenced assembly needs one type.
    public partial class Databased { }
}
namespace REPOLib.Commands
{
    // Only the namespace is imported by the plug-in; a namespace of a referenced assembly needs one type.
    public sealed partial class CommandExecutionAttribute : System.Attribute { }
}
namespace REPOConfig
{
    public static partial class ConfigMenu { }
}
