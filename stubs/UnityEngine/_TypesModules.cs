// Stand-in for the Unity engine (scene, events, AI, input system, networking modules).
// Skeleton: declarations only; members are filled in the files of this folder.

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
    public struct Scene { }
    public enum LoadSceneMode { Single = 0, Additive = 1 }
}
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent { }
}
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class BaseEventData { }
    public class PointerEventData : BaseEventData { }
    public class EventSystem : UIBehaviour { }
}
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour { }
    public static class NavMesh { }
    public sealed class NavMeshPath { }
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public struct NavMeshHit { }
}
namespace UnityEngine.InputSystem
{
    public class Keyboard { }
}
namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl { }
}
namespace UnityEngine.InputSystem.UI
{
    // Only the namespace is imported by the plug-in; a namespace of a referenced assembly needs one type.
    public class InputSystemUIInputModule : UnityEngine.EventSystems.UIBehaviour { }
}
namespace UnityEngine.Networking
{
    public class UnityWebRequest : System.IDisposable { public void Dispose() { } public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError } }
    public static class UnityWebRequestMultimedia { }
    public class DownloadHandler { }
    public sealed class DownloadHandlerAudioClip : DownloadHandler { }
    public class UnityWebRequestAsyncOperation : AsyncOperation { }
}
namespace Unity.VisualScripting
{
    // Only the namespace is imported by the plug-in; a namespace of a referenced assembly needs one type.
    public static class Variables { }
}
