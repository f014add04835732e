/*
 * Watches Photon room property updates for any key that starts with a given prefix and records the
 * result in the Dirty flag. Watch registers or unregisters the object as a Photon callback target.
 * Dirty stays set until other code clears it.
 */
using System;
using System.Collections;
using Photon.Pun;
using Photon.Realtime;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace PeakWinterEvent;

internal sealed class ReceiptChanges : IInRoomCallbacks
{
    private readonly string prefix;
    private bool watching;
    internal bool Dirty;

    internal ReceiptChanges(string prefix)
    {
        this.prefix = prefix;
    }

    internal void Watch(bool enable)
    {
        if (watching == enable)
        {
            return;
        }
        watching = enable;
        // Both turning watching on and turning it off set Dirty, so changes made while nothing was
        // watching still count as changes.
        Dirty = true;
        if (enable)
        {
            PhotonNetwork.AddCallbackTarget(this);
        }
        else
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }
    }

    public void OnRoomPropertiesUpdate(Hashtable changes)
    {
        // Once Dirty is set, later updates are not scanned.
        if (Dirty)
        {
            return;
        }
        foreach (DictionaryEntry entry in changes)
        {
            // Ordinal comparison keeps the prefix match byte-exact and independent of culture.
            // Keys that are not strings are ignored.
            if (entry.Key is string key && key.StartsWith(prefix, StringComparison.Ordinal))
            {
                Dirty = true;
                return;
            }
        }
    }

    public void OnPlayerEnteredRoom(Photon.Realtime.Player player) { }
    public void OnPlayerLeftRoom(Photon.Realtime.Player player) { }
    public void OnPlayerPropertiesUpdate(Photon.Realtime.Player player, Hashtable changes) { }
    public void OnMasterClientSwitched(Photon.Realtime.Player player) { }
}
