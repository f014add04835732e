/*
 * Harmony patches that fit the wrapping-paper roll into the game's use-on-friend flow and restrict
 * a wrapped scout. Starting secondary use of a roll records the roll and the hovered scout in
 * shared static state. CanCast keeps that use allowed only while the same scout stays hovered, and
 * FeedItem, replaced for rolls, hands a finished cast to WrappedScouts.BeginWrap and clears the
 * record. The remaining patches consult WrappedScouts.IsWrapped to turn jumping into struggling,
 * muffle voice, slow walking and block climbing, jetpack, rescue hook, parasol, glider and rope,
 * vine and handle interactions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakWinterEvent
{
    internal static class WrappedScoutInteraction
    {
        /// <summary>
        /// The roll whose secondary use began and the scout hovered at that moment; both are
        /// cleared together by Clear, by cancelling that roll, or by any FeedItem with a roll.
        /// </summary>
        static Item casting;
        static Character target;

        internal static void Clear()
        {
            casting = null;
            target = null;
        }

        static Character Hovered()
        {
            // Null when nothing is hovered or when the hovered interactible is not a character.
            var interactible = Interaction.instance != null
                               && Interaction.instance.currentHovered is CharacterInteractible ci
                ? ci : null;
            return interactible ? interactible.character : null;
        }

        /// <summary>
        /// Lets go of whatever holds the scout up: climb handle, wall, rope and vine. For a held
        /// rescue hook it then cancels primary use and, if the hook is pulling with no target
        /// player, tells every client to let go via RPC.
        /// </summary>
        internal static void ReleaseGrips(Character scout)
        {
            CharacterData data = scout.data;
            if (data.currentClimbHandle) scout.refs.climbing.CancelHandle(false);
            if (data.isClimbing) scout.refs.climbing.StopClimbing();
            if (data.isRopeClimbing) scout.refs.ropeHandling.Stop();
            if (data.isVineClimbing) scout.refs.vineClimbing.Stop();
            if (data.currentItem &&
                data.currentItem.TryGetComponent(out RescueHook hook))
            {
                if (data.currentItem.isUsingPrimary) data.currentItem.CancelUsePrimary();
                if (hook.isPulling && !hook.targetPlayer) hook.photonView.RPC("RPCA_LetGo", RpcTarget.All);
            }
        }

        [HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.HasItemCanUseOnFriend))]
        static class InteractionPrompt
        {
            static void Postfix(CharacterInteractible __instance, Item currentItem, ref bool __result)
            {
                // Only narrows a prompt the game already allowed, using the local character as
                // giver.
                if (__result && WrappingPaperItem.IsRoll(currentItem))
                {
                    __result = WrappedScouts.CanTarget(Character.localCharacter, __instance.character);
                }
            }
        }

        [HarmonyPatch(typeof(Item), nameof(Item.CanUseSecondary))]
        static class CanCast
        {
            static void Postfix(Item __instance, ref bool __result)
            {
                if (!__result || !WrappingPaperItem.IsRoll(__instance)) return;
                Character hovered = Hovered();
                // While a secondary use is in progress it stays allowed only for the recorded roll
                // aimed at the same scout, so moving the cursor to another scout makes
                // CanUseSecondary false.
                __result = WrappedScouts.CanTarget(__instance.trueHolderCharacter, hovered) &&
                           (!__instance.isUsingSecondary ||
                            (casting == __instance &&
                             target == hovered));
            }
        }

        [HarmonyPatch(typeof(Item), nameof(Item.StartUseSecondary))]
        static class StartCast
        {
            static void Prefix(Item __instance)
            {
                // A call while the item is already in use does not overwrite the record made when
                // that use began.
                if (__instance.isUsingPrimary || __instance.isUsingSecondary ||
                    !WrappingPaperItem.IsRoll(__instance)) return;
                casting = __instance;
                target = Hovered();
            }
        }

        [HarmonyPatch(typeof(Item), nameof(Item.CancelUseSecondary))]
        static class CancelCast
        {
            static void Prefix(Item __instance)
            {
                // Cancelling any other item leaves the roll's record intact.
                if (casting == __instance) Clear();
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.FeedItem))]
        static class FinishCast
        {
            static bool Prefix(Character __instance, Item item)
            {
                // Returning false for every roll means the game's own FeedItem never runs for it.
                // The wrap starts only when the recorded roll, its recorded target and a finished
                // secondary cast all match, and the record is cleared either way.
                if (!WrappingPaperItem.IsRoll(item)) return true;

                bool finished = casting == item &&
                                target == __instance &&
                                item.isUsingSecondary && item.finishedCast;
                if (finished)
                {
                    WrappedScouts.BeginWrap(__instance, item);
                }
                Clear();
                return false;
            }
        }

        // Jump presses count as struggles while wrapped.
        [HarmonyPatch(typeof(CharacterMovement), "TryToJump")]
        static class Escape
        {
            static bool Prefix(CharacterMovement __instance)
            {
                Character character = __instance.character;
                if (!WrappedScouts.IsWrapped(character)) return true;

                // The press is spent on a struggle; the jump itself goes through only while the
                // game's own struggling affliction is active.
                WrappedScouts.Struggle(character);
                return character.refs.afflictions.isStruggling;
            }
        }

        [HarmonyPatch(typeof(CharacterVoiceHandler), nameof(CharacterVoiceHandler.IsMuffled), MethodType.Getter)]
        static class MuffleVoice
        {
            static void Postfix(CharacterVoiceHandler __instance, ref bool __result)
            {
                // Adds to the game's muffling and never removes it.
                __result |= WrappedScouts.IsWrapped(__instance.m_character);
            }
        }

        [HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.GetMovementForce))]
        static class SlowWalking
        {
            static void Postfix(CharacterMovement __instance, ref float __result)
            {
                // Example: a force of 10 becomes 2.5 while wrapped.
                if (WrappedScouts.IsWrapped(__instance.character)) __result *= 0.25f;
            }
        }

        [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.CanClimb))]
        static class WallGrip
        {
            static bool Prefix(CharacterClimbing __instance)
            {
                // Returning false skips CanClimb, so its bool result stays at the default false.
                return !WrappedScouts.IsWrapped(__instance.character);
            }
        }

        [HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.TryJetpack))]
        static class JetpackThrust
        {
            static bool Prefix(CharacterMovement __instance)
            {
                // Jetpack thrust is skipped entirely while wrapped.
                return !WrappedScouts.IsWrapped(__instance.character);
            }
        }

        [HarmonyPatch(typeof(Item), nameof(Item.CanUsePrimary))]
        static class FireRescueHook
        {
            static bool Prefix(Item __instance)
            {
                // Only rescue hooks are blocked, and skipping CanUsePrimary leaves its result
                // false; a wrapped scout can still use the primary action of other items.
                return !WrappedScouts.IsWrapped(__instance.trueHolderCharacter) ||
                       !__instance.TryGetComponent(out RescueHook _);
            }
        }

        [HarmonyPatch(typeof(Parasol), "FixedUpdate")]
        static class ParasolDrag
        {
            static bool Prefix(Parasol __instance)
            {
                // The parasol's physics update is skipped while its holder is wrapped.
                return !WrappedScouts.IsWrapped(__instance.item.holderCharacter);
            }
        }

        [HarmonyPatch(typeof(Glider), "FixedUpdate")]
        static class HangGlider
        {
            static bool Prefix(Glider __instance)
            {
                if (!WrappedScouts.IsWrapped(__instance.item.holderCharacter)) return true;

                // The glider is put into a resting state rather than just skipped. Gliding is
                // turned off, distance is zeroed, and the last position moves to the current one
                // so no distance builds up across the wrap. Sprint is no longer blocked and the
                // looping sound stops.
                __instance._gliding = false;
                __instance.totalGlideDistance = 0f;
                __instance.previousPosition = __instance.transform.position;
                __instance.item.blocksSprint = false;
                __instance.sfxLoop.SetActive(false);
                return false;
            }
        }

        [HarmonyPatch]
        static class ClimbingInteractions
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Patches IsInteractible and Interact on each of three climbable types, six
                // methods in all, looked up by RopeSegment's method names.
                foreach (Type type in new[]
                {
                    typeof(RopeSegment), typeof(JungleVine), typeof(ClimbHandle)
                })
                {
                    yield return AccessTools.Method(type, nameof(RopeSegment.IsInteractible));
                    yield return AccessTools.Method(type, nameof(RopeSegment.Interact));
                }
            }

            /// <summary>
            /// The parameter binds by name to each target's interactor argument. Skipping
            /// IsInteractible leaves it false, and skipping Interact ignores a wrapped scout's use.
            /// </summary>
            static bool Prefix(Character interactor)
            {
                return !WrappedScouts.IsWrapped(interactor);
            }
        }
    }
}
