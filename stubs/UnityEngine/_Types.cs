// Stand-in for the Unity engine (UnityEngine core).
// Skeleton: declarations only; members are filled in the files of this folder.

namespace UnityEngine
{
    public class Object { }
    public sealed class GameObject : Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class Transform : Component { }
    public sealed class RectTransform : Transform { public enum Axis { Horizontal, Vertical } }
    public class ScriptableObject : Object { }
    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { }
    public class WaitForSecondsRealtime : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public class AsyncOperation : YieldInstruction { }
    public static class Time { }
    public static class Input { }
    public static class Application { }
    public static class Screen { }
    public static class Debug { }
    public static class Random { }
    public static class Resources { }
    public class AssetBundle : Object { }
    [System.Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    [System.AttributeUsage(System.AttributeTargets.Field)] public sealed class SerializeField : System.Attribute { }
    public class UnityException : System.Exception { }
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Vector2Int { }
    public struct Quaternion { }
    public struct Matrix4x4 { }
    public struct Mathf { }
    public struct Color { }
    public struct Color32 { }
    public static class ColorUtility { }
    public struct Bounds { }
    public struct Rect { }
    public struct Ray { }
    public struct Plane { }
    public struct RaycastHit { }
    public struct LayerMask { }
    public static class Physics { }
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }
    public class Rigidbody : Component { }
    public class PhysicMaterial : Object { }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public static class GeometryUtility { }
    public enum KeyCode { None = 0 }
}
