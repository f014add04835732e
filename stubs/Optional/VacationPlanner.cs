// Stand-in for the optional vacation-voting plugin, written from the plugin's calls: not that plugin.
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace VacationPlanner
{
    [BepInPlugin("com.github.dravalor.VacationPlanner", "VacationPlanner", "2.2.0")]
    public class VacationPlannerPlugin : BaseUnityPlugin
    {
        void Awake() => gameObject.AddComponent<NetworkSync>();
    }

    // Tallies each room property update it receives as a room callback target.
    public class NetworkSync : MonoBehaviour, IInRoomCallbacks
    {
        public static Hashtable LastApplied;
        public static int Tallies;

        void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            LastApplied = new Hashtable();
            foreach (var pair in propertiesThatChanged) LastApplied[pair.Key] = pair.Value;
            Tallies++;
        }

        public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer) {}
        public void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, Hashtable changedProps) {}
        public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient) {}
    }
}
