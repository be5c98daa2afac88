// Stand-in for the Unity engine (scene, events, AI, input system, networking modules).
// Declarations (kind, base type, nested enums); the members are in the other files of this folder.

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager { }
    public partial struct Scene { }
    public enum LoadSceneMode { Single = 0, Additive = 1 }
}
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public partial class UnityEvent { }
}
namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
    public partial class BaseEventData { }
    public partial class PointerEventData : BaseEventData { }
    public partial class EventSystem : UIBehaviour { }
}
namespace UnityEngine.AI
{
    public partial class NavMeshAgent : Behaviour { }
    public static partial class NavMesh { }
    public sealed partial class NavMeshPath { }
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public partial struct NavMeshHit { }
}
namespace UnityEngine.InputSystem
{
    public partial class Keyboard { }
}
namespace UnityEngine.InputSystem.Controls
{
    public partial class KeyControl { }
}
namespace UnityEngine.InputSystem.UI
{
    // Only the namespace is imported by the plug-in; a namespace of a referenced assembly needs one type.
    public partial class InputSystemUIInputModule : UnityEngine.EventSystems.UIBehaviour { }
}
namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : System.IDisposable { public void Dispose() { } public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError } }
    public static partial class UnityWebRequestMultimedia { }
    public partial class DownloadHandler { }
    public sealed partial class DownloadHandlerAudioClip : DownloadHandler { }
    public partial class UnityWebRequestAsyncOperation : AsyncOperation { }
}
namespace Unity.VisualScripting
{
    // Only the namespace is imported by the plug-in; a namespace of a referenced assembly needs one type.
    public static partial class Variables { }
}
