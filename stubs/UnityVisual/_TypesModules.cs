// Stand-in for the Unity engine (Rendering, Audio and UI modules) and TextMeshPro.
// Declarations (kind, base type, nested enums); the members are in the other files of this folder.

namespace UnityEngine.Rendering
{
    public partial class CommandBuffer : System.IDisposable { public void Dispose() { } }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4 }
    public partial struct SubMeshDescriptor { }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    /// <summary>
    /// Only two of Unity's camera events are declared in this stub.
    /// </summary>
    public enum CameraEvent { AfterForwardOpaque = 4, AfterForwardAlpha = 6 }
    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1 }
    public enum BuiltinRenderTextureType { CurrentActive = 1, CameraTarget = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public partial struct RenderTargetIdentifier { }
}
namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}
namespace UnityEngine.UI
{
    public abstract partial class Graphic : UnityEngine.EventSystems.UIBehaviour { }
    public abstract partial class MaskableGraphic : Graphic { }
    public partial class Image : MaskableGraphic { public enum Type { Simple, Sliced, Tiled, Filled } public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 } public enum Origin360 { Bottom, Right, Top, Left } }
    public partial class RawImage : MaskableGraphic { }
    public partial class Text : MaskableGraphic { }
    public partial class Selectable : UnityEngine.EventSystems.UIBehaviour { public enum Transition { None, ColorTint, SpriteSwap, Animation } }
    public partial class Button : Selectable { }
    public partial class Slider : Selectable { }
    public partial class Scrollbar : Selectable { public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom } }
    public partial class ScrollRect : UnityEngine.EventSystems.UIBehaviour { public enum MovementType { Unrestricted, Elastic, Clamped } public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport } }
    public partial struct ColorBlock { }
    public partial class ContentSizeFitter : UnityEngine.EventSystems.UIBehaviour { public enum FitMode { Unconstrained, MinSize, PreferredSize } }
    public partial class LayoutElement : UnityEngine.EventSystems.UIBehaviour { }
    public static partial class LayoutRebuilder { }
    public partial class RectMask2D : UnityEngine.EventSystems.UIBehaviour { }
    public partial class Mask : UnityEngine.EventSystems.UIBehaviour { }
}
namespace TMPro
{
    public abstract partial class TMP_Text : UnityEngine.UI.MaskableGraphic { }
    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TextMeshPro : TMP_Text { }
    public partial class TMP_FontAsset : UnityEngine.ScriptableObject { }
    public partial class TMP_TextInfo { }
    public partial class TMP_Settings : UnityEngine.ScriptableObject { }
    /// <summary>
    /// Only ten of TextMeshPro's alignment options are declared here.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, BottomLeft = 1025, Bottom = 1026 }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
}
