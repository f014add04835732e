/*
 * Turns the scout statues of the active scene into a decorated tree and remembers every change, so
 * Restore can undo it. Building adds fir art, moves the four amulet sockets onto ornament mounts
 * and hides the original renderers. Harmony patches rebuild the tree when amulets change, rename
 * it and relabel the interaction. They also limit inserts on a tree to types 0–3 that are not
 * already hung and that WinterTreeOffering allows. On the master, once all four slots are filled,
 * an insert spawns the gem, and a -2 insert fires the gem's warp once. Apply enables the trees for
 * a scene and Reset restores everything.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent;

internal static class WinterSummitTree
{
    private const Segment SummitSegment = (Segment)6;

    private static readonly Dictionary<ScoutStatue, Tree> trees = new Dictionary<ScoutStatue, Tree>();
    private static Scene scene;
    private static bool enabled;

    internal static IEnumerable<ScoutStatue> ActiveTrees
    {
        get { return trees.Keys; }
    }

    internal static void Apply(Scene activeScene, bool active)
    {
        // Calling again for the same active scene changes nothing. Any other call rebuilds from
        // scratch.
        if (active && enabled && scene == activeScene)
        {
            return;
        }
        Reset();
        if (!active)
        {
            return;
        }
        enabled = true;
        scene = activeScene;
        WinterTreeOffering.Listen(true);
        // Inactive statues are included, so trees exist before the statues are shown.
        foreach (ScoutStatue statue in UnityEngine.Object.FindObjectsByType<ScoutStatue>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Refresh(statue);
        }
    }

    internal static void Reset()
    {
        if (enabled)
        {
            WinterTreeOffering.Listen(false);
        }
        enabled = false;
        foreach (Tree tree in trees.Values)
        {
            tree.Restore();
        }
        trees.Clear();
        SummitFir.Release();
    }

    internal static bool IsTree(ScoutStatue statue)
    {
        return enabled && statue != null && trees.ContainsKey(statue);
    }

    /// <summary>
    /// Returns null with no run, an empty run id or a statue that is not a tree.
    /// </summary>
    internal static string ReceiptKey(ScoutStatue statue, int index)
    {
        RunManager run = RunManager.Instance;
        if (run == null || run.RunId == Guid.Empty || !trees.TryGetValue(statue, out Tree tree))
        {
            return null;
        }
        return tree.ReceiptKey(run.RunId, index);
    }

    private static void Refresh(ScoutStatue statue)
    {
        if (!enabled || statue == null || statue.gameObject.scene != scene)
        {
            return;
        }
        if (!trees.TryGetValue(statue, out Tree tree))
        {
            Transform mesh = statue.transform.Find("Mesh");
            // The statue is left untouched unless it has a Mesh child with a MeshRenderer and
            // exactly four non-null amulet objects. A later Refresh tries again.
            if (mesh == null
                || !mesh.TryGetComponent(out MeshRenderer body)
                || statue.amuletObjects == null
                || statue.amuletObjects.Length != 4
                || Array.Exists(statue.amuletObjects, slot => slot == null))
            {
                return;
            }
            tree = new Tree(statue);
            // A failed build restores whatever it already changed and is not recorded.
            try
            {
                tree.Build(body);
            }
            catch
            {
                tree.Restore();
                throw;
            }
            trees.Add(statue, tree);
        }
        tree.UpdateSlots(statue.hasAmulets);
    }

    private sealed class Tree
    {
        /// <summary>
        /// Makes the warp fire at most once per tree.
        /// </summary>
        internal bool WarpStarted;

        private readonly ScoutStatue statue;
        private readonly GameObject root;
        private readonly PhotonView view;
        private Guid lastRun;
        private int lastView;
        private readonly GameObject[] mounts = new GameObject[4];
        private readonly string[] receiptKeys = new string[4];
        /// <summary>
        /// Original forceRenderingOff values and socket local positions, replayed by Restore.
        /// </summary>
        private readonly List<(Renderer renderer, bool forced)> original = new List<(Renderer renderer, bool forced)>();
        private readonly List<(Transform socket, Vector3 position)> sockets = new List<(Transform socket, Vector3 position)>();

        internal Tree(ScoutStatue statue)
        {
            this.statue = statue;
            view = statue.GetComponent<PhotonView>();
            root = new GameObject("Winter summit tree");
            root.transform.SetParent(statue.transform, false);
            root.transform.localPosition = new Vector3(0f, 0f, 0.18f);
        }

        /// <summary>
        /// Keys are cached until the run or view id changes. The unsigned cast also rejects
        /// negative indices, since -1 becomes a huge value.
        /// </summary>
        internal string ReceiptKey(Guid run, int index)
        {
            if (view == null || view.ViewID <= 0 || (uint)index >= receiptKeys.Length)
            {
                return null;
            }
            if (lastRun != run || lastView != view.ViewID)
            {
                lastRun = run;
                lastView = view.ViewID;
                for (int i = 0; i < receiptKeys.Length; i++)
                {
                    receiptKeys[i] = TreeReceipts.Key(run, lastView, i);
                }
            }
            return receiptKeys[index];
        }

        internal void Build(MeshRenderer body)
        {
            SummitFir.Build(root);
            SummitFir.AddGemCradle(root.transform, statue);
            for (int i = 0; i < mounts.Length; i++)
            {
                GameObject mount = WinterOrnamentArt.Mount(root.transform, i);
                mount.name = "Mount " + i;
                SummitFir.FitDecoration(mount.transform, i);
                mounts[i] = mount;
                Transform socket = statue.amuletObjects[i].transform;
                sockets.Add((socket, socket.localPosition));
                // Each socket moves to its mount's world position, while its hidden renderers keep
                // the socket logic in place.
                socket.position = mount.transform.position;
                foreach (MeshRenderer renderer in socket.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Hide(renderer);
                }
            }
            Hide(body);
        }

        private void Hide(Renderer renderer)
        {
            original.Add((renderer, renderer.forceRenderingOff));
            renderer.forceRenderingOff = true;
        }

        /// <summary>
        /// Mount i is shown when i appears anywhere in values. For example, {0,-1,3,-1} shows
        /// mounts 0 and 3.
        /// </summary>
        internal void UpdateSlots(int[] values)
        {
            for (int i = 0; i < mounts.Length; i++)
            {
                mounts[i].SetActive(Array.IndexOf(values, i) >= 0);
            }
        }

        internal void Restore()
        {
            foreach ((Renderer renderer, bool forced) in original)
            {
                if (renderer != null)
                {
                    renderer.forceRenderingOff = forced;
                }
            }
            foreach ((Transform socket, Vector3 position) in sockets)
            {
                if (socket != null)
                {
                    socket.localPosition = position;
                }
            }
            if (root != null)
            {
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
            }
        }
    }

    [HarmonyPatch(typeof(ScoutStatue), "OnAmuletsChanged")]
    private static class Changed
    {
        private static void Postfix(ScoutStatue __instance)
        {
            Refresh(__instance);
        }
    }

    [HarmonyPatch(typeof(ScoutStatue), "RPC_InsertAmulet")]
    private static class Insert
    {
        private static bool Prefix(ScoutStatue __instance, int amuletType)
        {
            // Inserts on non-tree statues and types outside 0–3, such as -2, pass through. A tree
            // refuses a type it already holds or that the offering does not allow.
            return !IsTree(__instance)
                || amuletType < 0
                || amuletType > 3
                || (WinterTreeOffering.AllowsInsert(__instance, amuletType)
                    && Array.IndexOf(__instance.hasAmulets, amuletType) < 0);
        }

        /// <summary>
        /// __runOriginal is false when the prefix blocked the insert, so nothing happens.
        /// </summary>
        private static void Postfix(ScoutStatue __instance, int amuletType, bool __runOriginal)
        {
            if (!__runOriginal || !PhotonNetwork.IsMasterClient || !IsTree(__instance))
            {
                return;
            }
            Tree tree = trees[__instance];
            // Nothing happens while any slot still holds -1, that is, until all four are filled.
            if (tree.WarpStarted || Array.IndexOf(__instance.hasAmulets, -1) >= 0)
            {
                return;
            }
            GameObject gem = __instance.spawnedGem_master;
            if (amuletType >= 0 && amuletType <= 3 && gem == null)
            {
                __instance.SpawnGem_Master();
                return;
            }
            // The warp runs only when the gem targets the summit segment.
            if (amuletType == -2 && gem != null
                && gem.TryGetComponent(out Action_WarpToBiome warp)
                && warp.segmentToWarpTo == SummitSegment)
            {
                tree.WarpStarted = true;
                warp.RunAction();
            }
        }
    }

    [HarmonyPatch(typeof(ScoutStatue), "GetName")]
    private static class Label
    {
        private static void Postfix(ScoutStatue __instance, ref string __result)
        {
            if (IsTree(__instance))
            {
                __result = "Summit Christmas tree";
            }
        }
    }

    [HarmonyPatch(typeof(ScoutStatue), "GetInteractionText")]
    private static class ActionLabel
    {
        private static void Postfix(ScoutStatue __instance, ref string __result)
        {
            if (!IsTree(__instance))
            {
                return;
            }
            Item held = Character.localCharacter != null ? Character.localCharacter.data.currentItem : null;
            if (held != null && held.TryGetComponent(out AmuletBase amulet)
                && amulet.amuletIndex >= 0 && amulet.amuletIndex <= 3)
            {
                // Index 3 is the star and 0–2 are ornaments.
                __result = amulet.amuletIndex == 3 ? "Place star" : "Hang ornament";
            }
        }
    }
}
