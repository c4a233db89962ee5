/*
 * Static batching of settled base geometry and the base anchors of the batch hotkey.
 * A sector's stationary building pieces are merged into one mesh per material once nothing was
 * placed or removed there for SettleCooldown seconds; the merged pieces' own renderers are turned
 * off until the sector is undone. Pieces with a LODGroup are left out of the merge.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimEngineOptimizer.Modules
{
    public class StaticBatchingManager : MonoBehaviour
    {
        public static bool Enabled = true;
        public static bool AutoRun = false;
        public static float SettleCooldown = 2f;
        public static int MaxPerFrame = 1;
        /// <summary>
        /// The "Saved Base Anchors" text as stored in the config file: "x,y,z" points joined by ";".
        /// </summary>
        public static string SavedBatchPoints = "";
        public static StaticBatchingManager Instance { get; private set; }

        private class Batch
        {
            public GameObject Root;
            public readonly List<Renderer> Hidden = new List<Renderer>();
        }

        private readonly Dictionary<Vector2s, Batch> _batches = new Dictionary<Vector2s, Batch>();
        private readonly Dictionary<Vector2s, float> _lastChange = new Dictionary<Vector2s, float>();
        /// <summary>
        /// The sectors of SavedBatchPoints, parsed again only when that text changes.
        /// </summary>
        private string _anchorsText;
        private List<Vector2s> _anchorZones = new List<Vector2s>();

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private static List<Vector3> ParseAnchors(string text)
        {
            var anchors = new List<Vector3>();
            foreach (string point in (text ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] c = point.Split(',');
                if (c.Length == 3 && float.TryParse(c[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                    float.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) &&
                    float.TryParse(c[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    anchors.Add(new Vector3(x, y, z));
            }
            return anchors;
        }

        /// <summary>
        /// Removes the anchor of the sector the local player stands in, or adds one at the player's
        /// position, and stores the anchors in "Saved Base Anchors".
        /// </summary>
        public void ToggleAnchorAtPlayerPosition()
        {
            if (Player.m_localPlayer == null) return;
            Vector3 pos = Player.m_localPlayer.transform.position;
            List<Vector3> anchors = ParseAnchors(SavedBatchPoints);
            int i = anchors.FindIndex(a => ZoneSystem.GetZone(a) == ZoneSystem.GetZone(pos));
            if (i >= 0) anchors.RemoveAt(i);
            else anchors.Add(pos);
            SavedBatchPoints = string.Join(";", anchors.Select(a => string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},{2:0.##}", a.x, a.y, a.z)));
            if (Plugin.SavedBatchPoints != null) Plugin.SavedBatchPoints.Value = SavedBatchPoints;
        }

        /// <summary>
        /// A piece was placed or removed: its sector is undone and waits to settle again.
        /// </summary>
        public void NotifyChanged(Vector3 position)
        {
            Vector2s zone = ZoneSystem.GetZone(position);
            _lastChange[zone] = Time.time;
            Undo(zone);
        }

        private void Update()
        {
            if (!Enabled) { ClearAll(); return; }
            if (!ReferenceEquals(_anchorsText, SavedBatchPoints))
            {
                _anchorsText = SavedBatchPoints;
                _anchorZones = ParseAnchors(SavedBatchPoints).Select(ZoneSystem.GetZone).ToList();
            }
            var wanted = new HashSet<Vector2s>(_anchorZones);
            if (AutoRun && Player.m_localPlayer != null)
            {
                Vector2s c = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
                for (int x = -1; x <= 1; x++)
                    for (int y = -1; y <= 1; y++) wanted.Add(new Vector2s(c.x + x, c.y + y));
            }
            foreach (Vector2s zone in _batches.Keys.Where(z => !wanted.Contains(z)).ToList()) Undo(zone);

            int budget = MaxPerFrame;
            foreach (Vector2s zone in wanted)
            {
                if (budget <= 0) break;
                if (_batches.ContainsKey(zone) || (_lastChange.TryGetValue(zone, out float t) && Time.time - t < SettleCooldown)) continue;
                _batches[zone] = Combine(zone);
                budget--;
            }
        }

        private static Batch Combine(Vector2s zone)
        {
            var batch = new Batch();
            var parts = new Dictionary<Material, List<CombineInstance>>();
            foreach (WearNTear piece in FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
            {
                if (ZoneSystem.GetZone(piece.transform.position) != zone || OptimizationTierResolver.Resolve(piece.gameObject) != OptimizationTier.StaticBatching) continue;
                // A piece with a LODGroup keeps drawing its own levels: merged, they would all draw at once.
                if (piece.GetComponent<LODGroup>() != null) continue;
                foreach (MeshRenderer r in piece.GetComponentsInChildren<MeshRenderer>())
                {
                    Mesh mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                    Material[] materials = r.sharedMaterials;
                    if (!r.enabled || mesh == null || !mesh.isReadable || materials.Length == 0) continue;
                    for (int s = 0; s < mesh.subMeshCount; s++)
                    {
                        Material m = materials[Mathf.Min(s, materials.Length - 1)];
                        if (m == null) continue;
                        if (!parts.TryGetValue(m, out var list)) parts[m] = list = new List<CombineInstance>();
                        list.Add(new CombineInstance { mesh = mesh, subMeshIndex = s, transform = r.transform.localToWorldMatrix });
                    }
                    batch.Hidden.Add(r);
                }
            }
            if (batch.Hidden.Count == 0) return batch;

            batch.Root = new GameObject($"_VPO_StaticBatch_{zone.x}_{zone.y}");
            foreach (var kv in parts)
            {
                var go = new GameObject(kv.Key.name);
                go.transform.SetParent(batch.Root.transform, false);
                var combined = new Mesh { name = go.name + " (batched)", indexFormat = IndexFormat.UInt32 };
                combined.CombineMeshes(kv.Value.ToArray(), true, true);
                go.AddComponent<MeshFilter>().sharedMesh = combined;
                go.AddComponent<MeshRenderer>().sharedMaterial = kv.Key;
            }
            foreach (Renderer r in batch.Hidden) r.enabled = false;
            return batch;
        }

        private void Undo(Vector2s zone)
        {
            if (!_batches.TryGetValue(zone, out Batch batch)) return;
            _batches.Remove(zone);
            if (batch.Root != null) Destroy(batch.Root);
            foreach (Renderer r in batch.Hidden) if (r != null) r.enabled = true;
        }

        /// <summary>
        /// Undoes every batch built so far.
        /// </summary>
        public void ClearAll()
        {
            foreach (Vector2s zone in _batches.Keys.ToList()) Undo(zone);
        }
    }

    /// <summary>
    /// Guard key of static batching: ModConflictGuard isolates it on WearNTear/Piece.UpdateSupport
    /// conflicts. Creates the manager when the local player spawns and tells it of placed and
    /// removed pieces.
    /// </summary>
    [HarmonyPatch]
    public static class StaticBatchingPatches
    {
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void CreateManager(Player __instance)
        {
            if (__instance == Player.m_localPlayer && StaticBatchingManager.Instance == null)
                new GameObject("_VPO_StaticBatchingManager").AddComponent<StaticBatchingManager>();
        }

        [HarmonyPatch(typeof(WearNTear), "OnPlaced")]
        [HarmonyPostfix]
        private static void OnPlaced(WearNTear __instance) => StaticBatchingManager.Instance?.NotifyChanged(__instance.transform.position);

        [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
        [HarmonyPrefix]
        private static void OnRemoved(WearNTear __instance) => StaticBatchingManager.Instance?.NotifyChanged(__instance.transform.position);
    }
}
