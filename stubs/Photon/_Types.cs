// Stand-in for Photon PUN 2 / Realtime / ExitGames: the offline room and online rooms with other players.
// Declarations (kind, base type, nested enums); the members are in the other files of this folder.

namespace ExitGames.Client.Photon
{
    public partial class Hashtable : System.Collections.Generic.Dictionary<object, object> { }
    public partial struct SendOptions { }
    public partial class EventData { }
}
namespace Photon.Realtime
{
    public partial class Player { }
    public partial class Room { }
    public partial class RaiseEventOptions { }
    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }
    public partial interface IOnEventCallback { void OnEvent(ExitGames.Client.Photon.EventData photonEvent); }
}
namespace Photon.Pun
{
    public static partial class PhotonNetwork { }
    public partial class PhotonView : UnityEngine.MonoBehaviour { public enum ObservableSearch { Manual, AutoFindActive, AutoFindAll } }
    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }
    /// <summary>
    /// Here buffered targets reach no later joiner and via-server targets run locally at once; in
    /// PUN the server buffers them and echoes them back.
    /// </summary>
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }
    public partial struct PhotonMessageInfo { }
    public partial class PhotonStream { }
    public partial interface IPunObservable { void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info); }
    [System.AttributeUsage(System.AttributeTargets.Method)] public sealed partial class PunRPC : System.Attribute { }
    public partial class MonoBehaviourPun : UnityEngine.MonoBehaviour { }
    public partial class MonoBehaviourPunCallbacks : MonoBehaviourPun { }
    public partial class PhotonTransformView : MonoBehaviourPun { }
}
