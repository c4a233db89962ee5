/*
 * Keeps per-cell terrain data in a cache bounded by an estimated byte total and drops the least
 * recently used entries first. TerrainMeshLruCache pairs a dictionary from key to list node with a
 * list ordered by recency, so lookups, moves and evictions take constant time. Weights come from
 * CalculateMemoryWeight and are recomputed on removal, so the running total stays right only if an
 * entry's arrays don't change while it is cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules.Cache
{
    public struct TerrainCacheKey : IEquatable<TerrainCacheKey>
    {
        public readonly Vector2i GridPos;
        public readonly bool IsDistantLod;

        public TerrainCacheKey(Vector2i gridPos, bool isDistantLod)
        {
            GridPos = gridPos;
            IsDistantLod = isDistantLod;
        }

        public bool Equals(TerrainCacheKey other)
        {
            // Keys match only when both coordinates and the LOD flag match, so the same cell can
            // hold a near entry and a distant entry at once.
            return GridPos.x == other.GridPos.x && GridPos.y == other.GridPos.y && IsDistantLod == other.IsDistantLod;
        }

        public override bool Equals(object obj)
        {
            if (obj is TerrainCacheKey)
            {
                return Equals((TerrainCacheKey)obj);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Multiplication binds before XOR, so for GridPos (1, 2) the steps are 1 * 397 = 397,
            // 397 ^ 2 = 399 and 399 * 397 = 158403. The flag's hash is 0 for false and 1 for true,
            // which gives 158403 or 158402.
            return ((GridPos.x * 397) ^ GridPos.y) * 397 ^ IsDistantLod.GetHashCode();
        }
    }

    public class TerrainCacheEntry
    {
        public Vector2i GridPos;
        public int Width;
        public float Scale;
        public bool IsDistantLod;
        public float[] Heights;
        public float[] OceanDepths;
        public BiomeSector[] CornerBiomes;
        public Bounds Bounds;
        public BoundingSphere BoundingSphere;
        public Vector3[] Vertices;
        public Vector3[] Normals;
        public Color32[] Colors;
        public Vector2[] UVs;
        public int[] Triangles;
        public Vector3[] CollisionVertices;
        public int[] CollisionTriangles;
        public Color[] PaintMaskPixels;
        public int PaintMaskWidth;
        public int PaintMaskHeight;

        // Estimated memory footprint in bytes
        public long CalculateMemoryWeight()
        {
            // Each present array adds an assumed 24-byte header plus its length times an assumed
            // element size, and a null array adds nothing. For example, an entry with only 100
            // Heights weighs 64 + 24 + 400 = 488 bytes.
            long size = 64; // Base class overhead
            if (Heights != null) size += 24 + Heights.Length * 4;
            if (OceanDepths != null) size += 24 + OceanDepths.Length * 4;
            if (CornerBiomes != null) size += 24 + CornerBiomes.Length * 4;
            if (Vertices != null) size += 24 + Vertices.Length * 4 * 3;
            if (Normals != null) size += 24 + Normals.Length * 4 * 3;
            if (Colors != null) size += 24 + Colors.Length * 4;
            if (UVs != null) size += 24 + UVs.Length * 4 * 2;
            if (Triangles != null) size += 24 + Triangles.Length * 4;
            if (CollisionVertices != null) size += 24 + CollisionVertices.Length * 4 * 3;
            if (CollisionTriangles != null) size += 24 + CollisionTriangles.Length * 4;
            if (PaintMaskPixels != null) size += 24 + PaintMaskPixels.Length * 4 * 4;
            return size;
        }
    }

    public class TerrainMeshLruCache
    {
        private readonly long _maxMemoryBytes;
        private long _currentMemoryBytes;

        /// <summary>
        /// Both structures share the same nodes: every key in _map points at a node in _list, which
        /// runs from most recently used at First to least recently used at Last.
        /// </summary>
        private readonly Dictionary<TerrainCacheKey, LinkedListNode<TerrainCacheEntry>> _map;
        private readonly LinkedList<TerrainCacheEntry> _list;

        public TerrainMeshLruCache(long maxMemoryBytes)
        {
            _maxMemoryBytes = maxMemoryBytes;
            _map = new Dictionary<TerrainCacheKey, LinkedListNode<TerrainCacheEntry>>();
            _list = new LinkedList<TerrainCacheEntry>();
        }

        public bool TryGet(TerrainCacheKey key, out TerrainCacheEntry entry)
        {
            // A hit moves the node to the front, so even a read changes which entry is evicted
            // next.
            if (_map.TryGetValue(key, out LinkedListNode<TerrainCacheEntry> node))
            {
                // Move to front (most recently used)
                _list.Remove(node);
                _list.AddFirst(node);
                entry = node.Value;
                return true;
            }
            entry = null;
            return false;
        }

        public bool Contains(TerrainCacheKey key)
        {
            return _map.ContainsKey(key);
        }

        /// <summary>
        /// The key must equal entry.GridPos and entry.IsDistantLod, because eviction rebuilds the
        /// dictionary key from those fields.
        /// </summary>
        public void Add(TerrainCacheKey key, TerrainCacheEntry entry)
        {
            long entrySize = entry.CalculateMemoryWeight();
            if (_map.TryGetValue(key, out LinkedListNode<TerrainCacheEntry> existingNode))
            {
                // Update existing entry
                _currentMemoryBytes -= existingNode.Value.CalculateMemoryWeight();
                existingNode.Value = entry;
                _currentMemoryBytes += entrySize;

                // Move to front
                _list.Remove(existingNode);
                _list.AddFirst(existingNode);
            }
            else
            {
                // Insert new entry
                _currentMemoryBytes += entrySize;
                LinkedListNode<TerrainCacheEntry> newNode = new LinkedListNode<TerrainCacheEntry>(entry);
                _list.AddFirst(newNode);
                _map[key] = newNode;
            }

            // Evict LRU entries until cache size is within limit
            while (_currentMemoryBytes > _maxMemoryBytes && _list.Count > 0)
            {
                // Eviction starts from Last. With a 1000-byte limit holding a 600-byte entry,
                // adding a 488-byte entry makes 1088, so the 600-byte entry goes and 488 is left.
                // An entry larger than the limit evicts itself too, and a limit of zero or less
                // leaves the cache empty after every Add.
                LinkedListNode<TerrainCacheEntry> lru = _list.Last;
                if (lru != null)
                {
                    _currentMemoryBytes -= lru.Value.CalculateMemoryWeight();
                    _map.Remove(new TerrainCacheKey(lru.Value.GridPos, lru.Value.IsDistantLod));
                    _list.RemoveLast();
                }
            }
        }

        public bool Remove(TerrainCacheKey key)
        {
            if (_map.TryGetValue(key, out LinkedListNode<TerrainCacheEntry> node))
            {
                _currentMemoryBytes -= node.Value.CalculateMemoryWeight();
                _list.Remove(node);
                _map.Remove(key);
                return true;
            }
            return false;
        }

        public void Clear()
        {
            _map.Clear();
            _list.Clear();
            _currentMemoryBytes = 0;
        }

        public long CurrentMemoryBytes { get { return _currentMemoryBytes; } }
    }
}
