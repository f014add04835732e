/*
 * Turns an existing food item into a heavy, hundred-bite fruitcake that hits like a thrown coconut
 * and shatters on hard terrain impacts. Configure rewires the item prefab's components once,
 * copying impact settings from the coconut, and attaches this component. OnInstanceDataSet seeds
 * the bite count on each fresh instance. A Harmony patch around Bonkable.Bonk limits bonks to
 * other players and then asks the struck player's client, through an RPC, to apply a small injury
 * to itself.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using HarmonyLib;

namespace PeakWinterEvent
{
    internal sealed class EternalFruitcake : ItemComponent
    {
        private const int Bites = 100;
        private const float Injury = .05f;
        private const float ShatterSpeed = 45f;

        /// <summary>
        /// The coconut lookup comes first, so a missing coconut throws before the cake prefab is
        /// changed at all. Each completed bite restores 0.025 hunger and uses up one of the 100
        /// uses. The item is consumed only when the uses run out, because the single-use consume
        /// action and the extra-stamina action are removed.
        /// </summary>
        internal static void Configure(Item cake)
        {
            if (!ItemDatabase.TryGetItem("Item_Coconut", out Item coconut)
                || !coconut.TryGetComponent(out Bonkable coconutBonk))
                throw new InvalidOperationException("The coconut impact settings are unavailable.");
            cake.carryWeight = 8;
            cake.mass = 12f;
            cake.totalUses = Bites;
            cake.UIData.hideFuel = false;
            Action_RestoreHunger consumer = cake.GetComponent<Action_RestoreHunger>();
            consumer.restorationAmount = .025f;
            consumer.OnConsumed = false;
            consumer.OnCastFinished = true;
            UnityEngine.Object.DestroyImmediate(cake.GetComponent<Action_Consume>());
            Action_ReduceUses use = cake.gameObject.AddComponent<Action_ReduceUses>();
            use.OnCastFinished = true;
            use.consumeOnFullyUsed = true;
            UnityEngine.Object.DestroyImmediate(cake.GetComponent<Action_GiveExtraStamina>());
            Bonkable bonk = cake.gameObject.AddComponent<Bonkable>();
            bonk.minBonkVelocity = coconutBonk.minBonkVelocity;
            bonk.decreaseMinVelocityIfRecentlyThrown = coconutBonk.decreaseMinVelocityIfRecentlyThrown;
            bonk.minBonkVelocityThrown = coconutBonk.minBonkVelocityThrown;
            bonk.bonkForce = coconutBonk.bonkForce;
            bonk.bonkRange = coconutBonk.bonkRange;
            bonk.ragdollTime = coconutBonk.ragdollTime;
            bonk.bonk = coconutBonk.bonk;
            ItemImpactSFX impact = cake.GetComponent<ItemImpactSFX>();
            ItemImpactSFX coconutImpact = coconut.GetComponent<ItemImpactSFX>();
            impact.impact = coconutImpact.impact;
            impact.velMult = coconutImpact.velMult;
            cake.gameObject.AddComponent<EternalFruitcake>();
            FruitcakeArt.Configure(cake);
        }

        /// <summary>
        /// Seeds the use count only when instance data exists and has no ItemUses entry yet. A cake
        /// that is already partly eaten keeps its stored count.
        /// </summary>
        public override void OnInstanceDataSet()
        {
            if (!item) item = GetComponent<Item>();
            if (item.data == null || item.HasData(DataEntryKey.ItemUses)) return;
            var data = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            data.HasData = true;
            data.Value = Bites;
            item.SetUseRemainingPercentage(1f);
        }

        /// <summary>
        /// Only the owning client checks for shattering, and only while the cake lies on the
        /// ground. Speeds are compared squared: a 46 m/s hit gives 2116, which is at least 45² =
        /// 2025. The layer test requires the collided object's layer bit to be in the terrain mask.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (!photonView.IsMine || item.itemState != ItemState.Ground) return;
            if (collision.relativeVelocity.sqrMagnitude >= ShatterSpeed * ShatterSpeed
                && (HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap).value
                    & 1 << collision.gameObject.layer) != 0)
                PhotonNetwork.Destroy(gameObject);
        }

        /// <summary>
        /// Runs on the struck player's client and injures the local character only when the sender
        /// controls the cake and the view ID matches that player-controlled character.
        /// </summary>
        [PunRPC]
        private void RPC_WinterFruitcakeBruise(int targetView, PhotonMessageInfo info)
        {
            var c = Character.localCharacter;
            if (!WinterLuggageItems.FruitcakeEnabled || info.Sender != photonView.Controller
                || !c || !c.photonView.IsMine || c.photonView.ViewID != targetView
                || !c.IsPlayerControlled) return;
            c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury,
                Injury, false, true, true, false, false);
        }

        [HarmonyPatch(typeof(Bonkable), "Bonk")]
        private static class CoconutImpact
        {
            /// <summary>
            /// Lets non-fruitcake bonks run unchanged. When the fruitcake is disabled, it
            /// suppresses all fruitcake bonks. It also skips non-player targets and the thrower.
            /// The target and the previous lastBonkedTime are stored as state for the postfix.
            /// </summary>
            private static bool Prefix(Bonkable __instance, Collision coll, out (Character, float) __state)
            {
                __state = default;
                if (!WinterLuggageItems.IsFruitcake(__instance.item)) return true;
                if (!WinterLuggageItems.FruitcakeEnabled) return false;
                Character target = coll.gameObject.GetComponentInParent<Character>();
                if (!target || !target.IsPlayerControlled
                    || target == __instance.item.lastThrownCharacter) return false;
                __state = (target, __instance.lastBonkedTime);
                return true;
            }

            /// <summary>
            /// A changed lastBonkedTime shows that the bonk actually happened. The item's owner
            /// then sends the bruise RPC only to the target's owning player.
            /// </summary>
            private static void Postfix(Bonkable __instance, (Character, float) __state)
            {
                Character target = __state.Item1;
                if (!target || __instance.lastBonkedTime == __state.Item2
                    || !__instance.item.photonView.IsMine) return;
                Photon.Realtime.Player owner = target.photonView.Owner;
                if (owner != null)
                    __instance.item.photonView.RPC("RPC_WinterFruitcakeBruise", owner, target.photonView.ViewID);
            }
        }
    }
}
