using ExitGames.Client.Photon;

using Photon.Pun;

using Photon.Realtime;



namespace PeakWinterEvent;



internal static class WinterRoom

{

    // Offline rooms never reach a server, so their properties are written in place.

    internal static bool Store(Room room, Hashtable snapshot)

    {

        if (!PhotonNetwork.OfflineMode) return room.SetCustomProperties(snapshot);

        // Each entry adds or overwrites a key, and the offline call reports success every time.
        foreach (System.Collections.DictionaryEntry entry in snapshot) room.CustomProperties[entry.Key] = entry.Value;

        return true;

    }

}
