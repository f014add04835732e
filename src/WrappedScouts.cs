/*
 * Runs a two-party handshake that lets one scout wrap another across a Photon room, then shows who
 * is wrapped. The roll owner's BeginWrap reserves a per-roll receipt room property and sends
 * Request to the target's owner, who replies Accepted or Rejected. On acceptance the giver sends
 * Commit or Cancel, and the target claims the receipt with a compare-and-set so a roll is spent at
 * most once. Tick, called regularly, polls that receipt to wrap the local scout, ages out stale
 * exchanges and mirrors every remote scout's published player property into the shared wrapped
 * set. Apply must enable the module before events are handled.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent
{
    // Authority: Roll owner -> Scout owner through TargetActors-only events.
    internal static class WrappedScouts
    {
        /// <summary>
        /// Serves both as the tag checked in every event payload and as the player property key
        /// that publishes a wrap.
        /// </summary>
        internal const string Property = "hiccup.winter.wrapped.v1";

        private const byte EventCode = 180;
        /// <summary>
        /// Seconds of realtimeSinceStartup an exchange stays open, counted from when its Exchange
        /// is built.
        /// </summary>
        private const float DecisionTimeout = 8f;
        private const int StrugglesToEscape = 5;

        private static bool enabled;
        /// <summary>
        /// At most one offer sent by this client and one received offer are tracked at a time.
        /// </summary>
        private static Exchange outgoing;
        private static Exchange incoming;
        /// <summary>
        /// The local scout while it is wrapped; struggles counts its remaining escape presses and
        /// nextStruggle holds the earliest time the next press counts.
        /// </summary>
        private static Character local;
        private static int struggles;
        private static float nextStruggle;
        private static float nextSync;

        internal static bool IsWrapped(Character scout)
        {
            return wrapped.Count > 0 && scout && wrapped.Contains(scout);
        }

        internal static void Apply(bool value)
        {
            // Subscribes the event handler only on a real change, so repeated calls do not add it
            // twice.
            if (enabled == value) return;
            if (!value)
            {
                Reset();
                return;
            }
            PhotonNetwork.NetworkingClient.EventReceived += Receive;
            enabled = true;
        }

        internal static void Reset()
        {
            if (!enabled) return;
            enabled = false;
            PhotonNetwork.NetworkingClient.EventReceived -= Receive;
            // A reference check rather than Unity's null check, so a destroyed local scout still
            // gets its player property cleared.
            if ((object)local != null) ReleaseLocal();
            foreach (Character scout in wrapped)
            {
                if (scout) WrappingPaperAppearance.Scout(scout, false);
            }
            wrapped.Clear();
            identities.Clear();
            local = null;
            // Notifies the target of a pending offer if the room and the target's view still
            // exist.
            CancelOutgoing();
            incoming = null;
            WrappedScoutInteraction.Clear();
            nextSync = 0f;
        }

        static bool CanMove(Character scout)
        {
            return scout && scout.IsPlayerControlled && scout.data != null &&
                   scout.data.fullyConscious && !scout.IsGhost;
        }

        internal static bool CanTarget(Character giver, Character target)
        {
            // Both scouts must be player controlled, fully conscious, not ghosts and distinct, and
            // the target must not already be wrapped; always false while the module is disabled.
            return enabled && CanMove(giver) && CanMove(target) &&
                   (target != giver) && !IsWrapped(target);
        }

        static bool CanWrapNow(Character giver, Character target, Item roll)
        {
            if (!CanTarget(giver, target) || !WrappingPaperItem.CanWrap(roll) ||
                giver.data.currentItem != roll ||
                roll.trueHolderCharacter != giver ||
                roll.itemState != ItemState.Held)
            {
                return false;
            }
            // Example: with an interaction distance of 2 the range is 3.2, so centres up to 10.24
            // apart in squared distance qualify; 2 is also the fallback when there is no
            // Interaction instance.
            float range = (Interaction.instance ? Interaction.instance.distance : 2f) + 1.2f;
            return (giver.Center - target.Center).sqrMagnitude <= range * range;
        }

        internal static void BeginWrap(Character target, Item roll)
        {
            Character giver = Character.localCharacter;
            // Only one outgoing offer at a time, and only from the client that owns the roll's
            // view.
            if (outgoing != null || !PhotonNetwork.InRoom || !CanWrapNow(giver, target, roll) ||
                !roll.photonView.IsMine) return;

            var deal = new Exchange(giver, target, roll, Guid.NewGuid().ToString("N"));
            if (deal.Receipt == null) return;

            Room room = PhotonNetwork.CurrentRoom;
            // The receipt key is per roll. An empty-string value marks a reservation not yet
            // claimed and lets the wrap proceed, any other value means the roll was already spent,
            // and a missing key is created as that empty reservation.
            if (room.CustomProperties.ContainsKey(deal.Receipt))
            {
                if (!Equals(room.CustomProperties[deal.Receipt], "")) return;
            }
            else
            {
                var uncommitted = new ExitGames.Client.Photon.Hashtable { [deal.Receipt] = "" };
                if (!room.SetCustomProperties(uncommitted))
                {
                    return;
                }
            }

            outgoing = deal;
            // The request goes only to the actor that owns the target's view; if it cannot be sent
            // the offer is dropped while the reservation stays.
            if (!Send(Stage.Request, deal.Target.photonView.OwnerActorNr, deal)) outgoing = null;
        }

        static bool Send(Stage stage, int actor, Exchange deal)
        {
            // An actor number of zero or less is never sent to.
            if (actor <= 0) return false;
            // The six-item payload is the layout Receive validates: tag, stage number, token, then
            // giver, target and roll view IDs.
            return PhotonNetwork.RaiseEvent(EventCode, new object[]
            {
                Property, (int)stage, deal.Token, deal.GiverId, deal.TargetId, deal.RollId
            }, new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
        }

        static void CancelOutgoing()
        {
            Exchange deal = outgoing;
            // Cleared before sending, so a late Accepted for this token no longer matches.
            outgoing = null;
            if (deal != null && PhotonNetwork.InRoom && deal.Target &&
                deal.Target.photonView)
            {
                Send(Stage.Cancel, deal.Target.photonView.OwnerActorNr, deal);
            }
        }

        static void Receive(EventData e)
        {
            // Anything that does not match the exact payload shape, including a token that is not
            // a 32-digit GUID string, is dropped silently.
            if (!enabled || e.Code != EventCode || !(e.CustomData is object[] data) || data.Length != 6 ||
                !Equals(data[0], Property) || !(data[1] is int stageValue) ||
                !(data[2] is string token) || !Guid.TryParseExact(token, "N", out _) ||
                !(data[3] is int giverId) || !(data[4] is int targetId) ||
                !(data[5] is int rollId)) return;

            // Every stage is judged against the local character: it is the target for Request,
            // Commit and Cancel, and the giver for Accepted and Rejected.
            Character target = Character.localCharacter;
            if (!target) return;

            // The offer must come from the actor that owns the Giver Scout.
            if (stageValue == (int)Stage.Request && target.photonView.ViewID == targetId)
            {
                Character giver = PhotonView.Find(giverId)?.GetComponent<Character>();
                Item roll = PhotonView.Find(rollId)?.GetComponent<Item>();
                if (!giver || giver.photonView.OwnerActorNr != e.Sender || !roll) return;

                var offer = new Exchange(giver, target, roll, token);
                // Because && binds tighter than ||, an existing incoming offer blocks a new one
                // only while it is committed or not yet expired; the requester still gets a
                // Rejected reply.
                if (offer.Receipt == null || incoming != null &&
                    (incoming.Committed || Time.realtimeSinceStartup <= incoming.Expires) ||
                    !CanWrapNow(giver, target, roll))
                {
                    Send(Stage.Rejected, e.Sender, offer);
                    return;
                }
                incoming = offer;
                // Accepting only records the offer; nothing changes on the target until a Commit
                // arrives.
                if (!Send(Stage.Accepted, e.Sender, offer)) incoming = null;
                return;
            }

            if (stageValue == (int)Stage.Accepted || stageValue == (int)Stage.Rejected)
            {
                Exchange deal = outgoing;
                // The reply must carry the outgoing token and come from the target's owner;
                // outgoing is then cleared whatever the answer.
                if (deal == null || deal.Token != token || !deal.Target ||
                    deal.Target.photonView.OwnerActorNr != e.Sender)
                    return;
                outgoing = null;
                if (stageValue == (int)Stage.Rejected) return;
                // Before committing, the giver rechecks expiry, state and range with the local
                // character as giver, and that it still owns the roll; otherwise it sends Cancel.
                if (Time.realtimeSinceStartup > deal.Expires || !CanWrapNow(target, deal.Target, deal.Roll) ||
                    !deal.Roll.photonView.IsMine)
                {
                    Send(Stage.Cancel, e.Sender, deal);
                    return;
                }
                Send(Stage.Commit, e.Sender, deal);
                return;
            }

            if (stageValue == (int)Stage.Commit || stageValue == (int)Stage.Cancel)
            {
                Exchange deal = incoming;
                if (deal == null || deal.Token != token || !deal.Giver ||
                    deal.Giver.photonView.OwnerActorNr != e.Sender)
                    return;
                // A committed offer ignores any later Commit or Cancel, so a Cancel cannot undo a
                // claimed receipt.
                if (deal.Committed) return;
                if (stageValue == (int)Stage.Commit && target == deal.Target &&
                    CanWrapNow(deal.Giver, target, deal.Roll))
                {
                    Room room = PhotonNetwork.CurrentRoom;
                    var claim = new ExitGames.Client.Photon.Hashtable { [deal.Receipt] = deal.Token };
                    var expected = new ExitGames.Client.Photon.Hashtable { [deal.Receipt] = "" };
                    // The claim writes the token only if the receipt still holds the empty
                    // reservation, checked locally and passed as expected properties so the server
                    // applies it only on a match. On any failure, or on Cancel, incoming is
                    // dropped.
                    if (room != null && Equals(room.CustomProperties[deal.Receipt], "") &&
                        room.SetCustomProperties(claim, expected))
                    {
                        deal.Committed = true;
                        return;
                    }
                }
                incoming = null;
            }
        }

        // Ties a wrap marker to one scene, run and view.
        static string Identity(Character scout)
        {
            Scene scene = scout.gameObject.scene;
            Guid? run = RunManager.Instance ? (Guid?)RunManager.Instance.RunId : null;
            int view = scout.photonView.ViewID;
            if (identities.TryGetValue(view, out (int Scene, Guid? Run, string Value) cached) &&
                (SceneHandle)cached.Scene == scene.handle && cached.Run == run) return cached.Value;

            // Example: view 1001 in scene Alpine with no run manager gives Alpine//1001; the
            // cached value is reused until that view's scene handle or run id changes.
            string value = scene.name + "/" + run?.ToString("N") + "/" + view;
            identities[view] = ((int)scene.handle, run, value);
            return value;
        }

        static void SetVisual(Character scout, bool value)
        {
            // Appearance changes only when set membership changes, so Tick can call this for every
            // scout on every pass.
            if (value ? wrapped.Add(scout) : wrapped.Remove(scout))
                WrappingPaperAppearance.Scout(scout, value);
        }

        internal static void ApplyLocal(Character scout)
        {
            if (!enabled || !scout || !scout.IsLocal || IsWrapped(scout)) return;
            local = scout;
            // Escape needs StrugglesToEscape counted presses, and the count resets on each new
            // wrap.
            struggles = StrugglesToEscape;
            nextStruggle = 0f;
            SetVisual(scout, true);
            // The published value is this scout's Identity, which other clients compare with their
            // own computation in Tick.
            WrappedScoutInteraction.ReleaseGrips(scout);
            SetPrompt(true);
            PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
            {
                [Property] = Identity(scout)
            });
        }

        // Shows or hides the game's struggle prompt; reapplied on every tick while wrapped.
        static void SetPrompt(bool show)
        {
            CanvasGroup prompt = GUIManager.instance ? GUIManager.instance.strugglePrompt
                                                     : null;
            if (!prompt) return;
            prompt.gameObject.SetActive(show);
            if (show) prompt.alpha = 1f;
        }

        static void ReleaseLocal()
        {
            Character scout = local;
            local = null;
            struggles = 0;
            if (scout)
            {
                SetVisual(scout, false);

                // The prompt stays up while the game's own struggling state is using it.
                if (!scout.refs.afflictions || !scout.refs.afflictions.isStruggling) SetPrompt(false);
            }
            if (PhotonNetwork.InRoom)
            {
                // Publishing an empty string withdraws the wrap for other clients, whose Tick then
                // hides the paper.
                PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                {
                    [Property] = ""
                });
            }
        }

        internal static void Struggle(Character scout)
        {
            if (!scout || scout != local || Time.time < nextStruggle) return;
            // Presses under 0.3 s apart are ignored. With StrugglesToEscape at 5, presses at 0,
            // 0.1, 0.35, 0.7, 1.05 and 1.4 s count five times, and the last one releases.
            nextStruggle = Time.time + 0.3f;
            if (--struggles <= 0) ReleaseLocal();
        }

        internal static void Tick()
        {
            if (!enabled || !PhotonNetwork.InRoom || Time.unscaledTime < nextSync) return;
            // Runs at most once every 0.15 s of unscaled time.
            nextSync = Time.unscaledTime + 0.15f;
            if (outgoing != null && Time.realtimeSinceStartup > outgoing.Expires)
                CancelOutgoing();
            if (incoming != null)
            {
                Exchange deal = incoming;
                // The receipt is read only after this client committed; a non-empty value means
                // some claim landed.
                object receipt = deal.Committed ? PhotonNetwork.CurrentRoom
                    .CustomProperties[deal.Receipt] : null;
                if (receipt is string value && value.Length > 0)
                {
                    incoming = null;
                    // A receipt holding the token, or the token prefixed with "!", wraps the local
                    // scout if it is still the target and can move; any other value just ends the
                    // exchange.
                    if ((value == deal.Token || value == "!" + deal.Token) &&
                        deal.Target == Character.localCharacter &&
                        CanMove(deal.Target))
                    {
                        ApplyLocal(deal.Target);
                    }
                }
                else if (!deal.Giver || !deal.Giver.photonView ||
                         deal.Giver.photonView.Owner == null ||
                         deal.Giver.photonView.Owner.IsInactive || !deal.Target ||
                         deal.Target != Character.localCharacter)
                {
                    // An offer with no landed claim is abandoned once the giver or its owner is
                    // gone or inactive, or the local character is no longer its target.
                    incoming = null;
                }
            }
            WrappingPaperItem.SettleReceipts(PhotonNetwork.CurrentRoom);
            if ((object)local != null)
            {
                // The local wrap ends as soon as the scout can no longer move on its own or is no
                // longer the local character.
                if (!CanMove(local) || local != Character.localCharacter)
                {
                    ReleaseLocal();
                }
                else
                {
                    SetPrompt(true);
                }
            }
            // Drops entries whose scouts were destroyed, using Unity's null check.
            wrapped.RemoveWhere(scout => !scout);
            foreach (Character scout in Character.AllCharacters)
            {
                if (scout && !scout.IsLocal && scout.photonView)
                {
                    string value = scout.photonView.Owner?.CustomProperties[Property] as string;
                    // A remote scout shows as wrapped only if its owner publishes exactly the
                    // identity this client computes for it, so markers from another scene, run or
                    // view are ignored.
                    SetVisual(scout, !string.IsNullOrEmpty(value) && CanMove(scout) &&
                               value == Identity(scout));
                }
            }
        }

        sealed class Exchange
        {
            internal readonly Character Target, Giver;
            internal readonly Item Roll;
            internal readonly string Token;
            internal readonly float Expires;
            internal readonly int GiverId, TargetId, RollId;
            /// <summary>
            /// Null when the roll has no data or no usable guid; BeginWrap and the Request handler
            /// then drop the exchange.
            /// </summary>
            internal readonly string Receipt;
            /// <summary>
            /// Set on the target only after its receipt claim succeeds; it then blocks new offers
            /// until Tick settles it.
            /// </summary>
            internal bool Committed;
            internal Exchange(Character giver, Character target, Item roll, string token)
            {
                Giver = giver; Target = target; Roll = roll; Token = token;
                GiverId = giver.photonView.ViewID; TargetId = target.photonView.ViewID;
                RollId = roll.photonView.ViewID;

                // Guid.Empty can collide across rolls.
                if (roll.data != null && roll.data.guid != Guid.Empty)
                    Receipt = WrappingPaperItem.ReceiptKey(roll.data.guid);

                // Expiry is fixed at construction, so on the target side the window starts when
                // the Request arrives, not when it was sent.
                Expires = Time.realtimeSinceStartup + DecisionTimeout;
            }
        }

        /// <summary>
        /// Scouts currently drawn wrapped, both local and remote.
        /// </summary>
        static readonly HashSet<Character> wrapped = new HashSet<Character>();
        /// <summary>
        /// Cached Identity strings by view ID, along with the scene handle and run they were built
        /// for.
        /// </summary>
        static readonly Dictionary<int, (int Scene, Guid? Run, string Value)> identities =
            new Dictionary<int, (int, Guid?, string)>();

        /// <summary>
        /// Sent as an int: Request 0, Rejected 2, Commit 3, Cancel 4, Accepted 5, so both clients
        /// must share these values.
        /// </summary>
        private enum Stage
        {
            Request,
            Rejected = 2,
            Commit,
            Cancel,
            Accepted
        }
    }
}
