// Stand-in for the Unity engine (rendering, audio, IMGUI, canvas): objects that keep what is set on them and draw nothing.
// Declarations (kind, base type, nested enums); the members are in the other files of this folder.

namespace UnityEngine
{
    public partial class Material : Object { }
    public partial class Shader : Object { }
    public sealed partial class Mesh : Object { }
    public partial class Texture : Object { }
    public sealed partial class Texture2D : Texture { }
    public partial class RenderTexture : Texture { }
    public sealed partial class Sprite : Object { }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public sealed partial class MeshFilter : Component { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }
    public sealed partial class SpriteRenderer : Renderer { }
    public sealed partial class ParticleSystemRenderer : Renderer { }
    public sealed partial class ParticleSystem : Component { }
    public sealed partial class Camera : Behaviour { }
    public sealed partial class Light : Behaviour { }
    public sealed partial class TextMesh : Component { }
    public sealed partial class Font : Object { }
    public partial class GUI { }
    public sealed partial class GUIStyle { }
    public sealed partial class GUIStyleState { }
    public sealed partial class GUISkin : ScriptableObject { }
    public partial class GUIUtility { }
    public sealed partial class Event { }
    /// <summary>
    /// Only some of Unity's event types are declared here; the others cannot be named.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }
    public partial class Graphics { }
    public sealed partial class GL { }
    public sealed partial class Canvas : Behaviour { }
    public sealed partial class CanvasGroup : Behaviour { }
    public partial class Animator : Behaviour { }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public sealed partial class AudioSource : Behaviour { }
    public sealed partial class AudioClip : Object { }
    public sealed partial class AudioListener : Behaviour { }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public partial class Gradient { }
    public partial struct GradientAlphaKey { }
    public partial struct GradientColorKey { }
    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }
    public sealed partial class MaterialPropertyBlock { }
    public sealed partial class GraphicsBuffer : System.IDisposable { public void Dispose() { } }
    /// <summary>
    /// Only three of Unity's texture formats are declared in this stub, so any other format cannot
    /// be named.
    /// </summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    /// <summary>
    /// Likewise, only four render texture formats exist in this stub.
    /// </summary>
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public static partial class ImageConversion { }
    public sealed partial class RectTransformUtility { }
}
