// Stand-in for Photon PUN 2 / Realtime / ExitGames: an offline, singleplayer room.
// Skeleton: declarations only; members are filled in the files of this folder.

namespace ExitGames.Client.Photon
{
    public class Hashtable : System.Collections.Generic.Dictionary<object, object> { }
    public struct SendOptions { }
    public class EventData { }
}
namespace Photon.Realtime
{
    public class Player { }
    public class Room { }
    public class RaiseEventOptions { }
    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }
    public interface IOnEventCallback { void OnEvent(ExitGames.Client.Photon.EventData photonEvent); }
}
namespace Photon.Pun
{
    public static class PhotonNetwork { }
    public class PhotonView : UnityEngine.MonoBehaviour { public enum ObservableSearch { Manual, AutoFindActive, AutoFindAll } }
    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }
    public struct PhotonMessageInfo { }
    public class PhotonStream { }
    public interface IPunObservable { void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info); }
    [System.AttributeUsage(System.AttributeTargets.Method)] public sealed class PunRPC : System.Attribute { }
    public class MonoBehaviourPun : UnityEngine.MonoBehaviour { }
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun { }
    public class PhotonTransformView : MonoBehaviourPun { }
}
