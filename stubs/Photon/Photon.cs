namespace Photon.Pun
{
    public static class PhotonNetwork {}
    public class PhotonView : UnityEngine.MonoBehaviour {}
    public class MonoBehaviourPun : UnityEngine.MonoBehaviour {}
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun {}
    public class PunRPC : System.Attribute {}
    public struct PhotonMessageInfo {}
    public interface IPunPrefabPool {}
    public class DefaultPool : IPunPrefabPool {}
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }
}

namespace Photon.Realtime
{
    public class Room {}
    public class Player {}
    public class RoomOptions {}
    public class RaiseEventOptions {}
    public interface IInRoomCallbacks {}
    public enum ReceiverGroup { Others, All, MasterClient }
    public class LoadBalancingClient {}
}

namespace ExitGames.Client.Photon
{
    public class Hashtable : System.Collections.Generic.Dictionary<object,object> {}
    public class EventData {}
    public struct SendOptions {}
}
