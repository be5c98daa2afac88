// Stand-in for the Unity engine (UnityEngine core).
// Declarations (kind, base type, nested enums); the members are in the other files of this folder.

namespace UnityEngine
{
    public partial class Object { }
    public sealed partial class GameObject : Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class Transform : Component { }
    public sealed partial class RectTransform : Transform { public enum Axis { Horizontal, Vertical } }
    public partial class ScriptableObject : Object { }
    public partial class YieldInstruction { }
    public sealed partial class Coroutine : YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction { }
    public partial class WaitForSecondsRealtime : YieldInstruction { }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public partial class AsyncOperation : YieldInstruction { }
    public static partial class Time { }
    public static partial class Input { }
    public static partial class Application { }
    public static partial class Screen { }
    public static partial class Debug { }
    public static partial class Random { }
    public static partial class Resources { }
    public partial class AssetBundle : Object { }
    [System.Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    [System.AttributeUsage(System.AttributeTargets.Field)] public sealed partial class SerializeField : System.Attribute { }
    public partial class UnityException : System.Exception { }
    public partial struct Vector2 { }
    public partial struct Vector3 { }
    public partial struct Vector4 { }
    public partial struct Vector2Int { }
    public partial struct Quaternion { }
    public partial struct Matrix4x4 { }
    public partial struct Mathf { }
    public partial struct Color { }
    public partial struct Color32 { }
    public static partial class ColorUtility { }
    public partial struct Bounds { }
    public partial struct Rect { }
    public partial struct Ray { }
    public partial struct Plane { }
    public partial struct RaycastHit { }
    public partial struct LayerMask { }
    public static partial class Physics { }
    public partial class Collider : Component { }
    public partial class BoxCollider : Collider { }
    public partial class SphereCollider : Collider { }
    public partial class CapsuleCollider : Collider { }
    public partial class MeshCollider : Collider { }
    public partial class Rigidbody : Component { }
    public partial class PhysicMaterial : Object { }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public static partial class GeometryUtility { }
}
