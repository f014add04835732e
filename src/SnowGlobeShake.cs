/*
 * Drives the snow globe on the holding client. A primary use that runs its full cast asks the host
 * to spend a charge, either directly or through an RPC to the master client, and
 * SnowGlobe.Authorize records it. The start and cancel of the cast are broadcast, so other clients
 * bob the globe in the holder's hands along the same curve. Each frame the owner also lowers the
 * item's stored uses to the count SnowGlobe has recorded. At zero, the spent globe is consumed,
 * re-equipped or collected depending on where it is.
 */
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakWinterEvent;

/// <summary>Spends one charge with each completed, continuous held shake.</summary>
internal sealed class SnowGlobeShake : ItemComponent
{
    float retryAt;
    float restHeight;
    /// <summary>
    /// Server timestamp of a watched holder's start message, used to estimate cast progress
    /// remotely.
    /// </summary>
    int remoteStart;
    /// <summary>
    /// True while the held position is offset; restHeight keeps the unshaken height to restore.
    /// </summary>
    bool shaking;

    public override void OnEnable()
    {
        base.OnEnable(); item = GetComponent<Item>();
        item.OnPrimaryStarted += StartMotion;
        item.OnPrimaryCancelled += CancelMotion;
        item.OnPrimaryFinishedCast += Shake;
    }

    public override void OnDisable()
    {
        if (item)
        {
            item.OnPrimaryStarted -= StartMotion;
            item.OnPrimaryCancelled -= CancelMotion;
            item.OnPrimaryFinishedCast -= Shake;
            // Restores the resting height so a disabled item does not keep a bobbed position.
            Rest();
        }
        base.OnDisable();
    }

    /// <summary>Restore the persisted count on a fresh spawn or bag reload.</summary>
    public override void OnInstanceDataSet()
    {
        if (!item) item = GetComponent<Item>();
        if (item.data == null) return;
        var limit = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        // A present, non-negative count is kept; otherwise it comes from recorded receipts, with
        // the fuel bar at half per charge (1 charge gives 0.5).
        if (limit.HasData && limit.Value >= 0) return;
        limit.HasData = true;
        limit.Value = SnowGlobe.Remaining(item.data.guid);
        item.SetUseRemainingPercentage(limit.Value * 0.5f);
    }

    private void Shake()
    {
        if (!item.photonView.IsMine) return;
        // The cast has ended, so the bob stops before any check can return.
        Rest();
        if (!SnowGlobe.Ready || !holderCharacter || !holderCharacter.IsLocal || Time.unscaledTime < retryAt) return;
        var limit = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        // Only the owner with a positive count asks, and the one-second gap throttles repeated
        // requests.
        if (!limit.HasData || limit.Value <= 0) return;
        retryAt = Time.unscaledTime + 1f; // retry a lost timeout; server guard makes duplicates harmless
        // The current count goes with the request; the host rejects it unless it matches the
        // item's data.
        if (PhotonNetwork.IsMasterClient) SnowGlobe.Authorize(item, limit.Value);
        else base.photonView.RPC("RPC_WinterShake", RpcTarget.MasterClient, limit.Value);
    }

    [PunRPC]
    private void RPC_WinterShake(int remaining, PhotonMessageInfo info)
    {
        // The sender must control both the item and its holder, so one client cannot spend
        // another's globe.
        if (info.Sender == base.photonView.Controller && holderCharacter &&
            info.Sender == holderCharacter.photonView.Controller)
            SnowGlobe.Authorize(item, remaining);
    }

    void StartMotion()
    {
        if (!SnowGlobe.Ready || !item.photonView.IsMine || !holderCharacter || !holderCharacter.IsLocal) return;
        BeginMotion();
        SendMotion(true);
    }
    void CancelMotion()
    {
        if (!shaking || !item.photonView.IsMine) return;
        Rest(); SendMotion(false);
    }
    void SendMotion(bool start)
    {
        // Motion is sent only in an online room with other players.
        if (!PhotonNetwork.OfflineMode && PhotonNetwork.CurrentRoom?.PlayerCount > 1)
            item.photonView.RPC("RPC_GlobeMotion", RpcTarget.Others, start);
    }
    [PunRPC]
    void RPC_GlobeMotion(bool start, PhotonMessageInfo info)
    {
        // Owners ignore these messages, and only the item's controller may move it.
        if (item.photonView.IsMine || info.Sender != item.photonView.Controller) return;
        if (start && item.itemState == ItemState.Held) { remoteStart = info.SentServerTimestamp; BeginMotion(); }
        else Rest();
    }
    void BeginMotion()
    {
        // The rest height is captured only on the first start, so a repeated start does not take
        // an already offset height as the rest.
        if (!shaking) restHeight = item.defaultPos.y;
        shaking = true;
    }
    void Rest()
    {
        if (!shaking) return;
        item.defaultPos.y = restHeight;
        shaking = false;
    }
    /// <summary>Bobs the held position over the cast. Watchers estimate progress
    /// from the sender's timestamp; reaching the end stops either side.</summary>
    void MoveHands()
    {
        if (!shaking) return;
        bool mine = item.photonView.IsMine;
        float progress = mine
            ? item.castProgress
            : Mathf.Max(0, PhotonNetwork.ServerTimestamp - remoteStart) * .001f / item.usingTimePrimary;
        // Either side stops at progress 1, or once the globe is not the held current item; the
        // owner also stops when the use ends or the cast finishes.
        if (progress >= 1 || mine && (!item.isUsingPrimary || item.finishedCast) ||
            item.itemState != ItemState.Held || !holderCharacter ||
            holderCharacter.data.currentItem != item) { Rest(); return; }
        // The ease ramps up over the first 12% and down over the last 12% of progress. Between
        // them the offset is 0.045 plus two full sine cycles of amplitude 0.24, e.g. 0.285 at
        // progress 0.125 and 0.045 at 0.5.
        float ease = Mathf.SmoothStep(0, 1, Mathf.Min(progress, 1 - progress) / .12f);
        item.defaultPos.y = restHeight + ease * (.045f + .24f * Mathf.Sin(progress * 4 * Mathf.PI));
    }
    void Update()
    {
        MoveHands();
        if (!SnowGlobe.Ready || !item.photonView.IsMine || item.data == null || item.consuming) return;
        int remaining = SnowGlobe.Remaining(item.data.guid);
        // Nothing to clamp while no charge is recorded as spent.
        if (remaining >= 2) return;
        // Clamp the stored uses down to the recorded remaining charges.
        var limit = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (limit.Value > remaining) { limit.HasData = true; limit.Value = remaining;
            item.SetUseRemainingPercentage(remaining * 0.5f); ForceSync(); }
        // Past this point the globe is spent.
        if (remaining != 0) return;
        if (item.itemState == ItemState.Held && holderCharacter && holderCharacter.IsLocal &&
            holderCharacter.data.currentItem == item)
        {
            Optionable<byte> sid = holderCharacter.refs.items.currentSelectedSlot;
            ItemSlot slot = sid.IsSome ? holderCharacter.player?.GetItemSlot(sid.Value) : null;
            if (slot != null && !slot.IsEmpty() && slot.data?.guid == item.data.guid)
            {
                // Only the host consumes a held spent globe here, and only when it sits in the
                // selected slot; other players' spent globes are emptied by the host's pocket
                // reconciliation.
                if (PhotonNetwork.IsMasterClient)
                    item.photonView.RPC("Consume", RpcTarget.All,
                        holderCharacter.photonView.ViewID);
            }
            else if (slot != null) // recover a misfiring last-use equip transition
            {
                var items = holderCharacter.refs.items;
                // Destroying the held copy and re-equipping the selected slot brings the hand back
                // in line with the pocket.
                items.DestroyHeldItemRpc();
                items.EquipSlot(sid);
            }
        }
        else if (item.itemState == ItemState.Ground) WinterItemUse.CollectDrop(item);
        else if (item.itemState == ItemState.InBackpack) WinterItemUse.CollectPacked(item);
    }
}
