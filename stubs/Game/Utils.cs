// Stand-in for the game: static helpers (main camera and frustum tests, XZ maths, child search, stable string hash).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Camera GetMainCamera() => Camera.main;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Plane[] GetMainCameraFrustumPlanes()
    {
        Camera cam = GetMainCamera();
        return cam != null ? GeometryUtility.CalculateFrustumPlanes(cam) : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InsideMainCamera(BoundingSphere bounds)
    {
        Plane[] planes = GetMainCameraFrustumPlanes();
        if (planes == null) return false;
        foreach (Plane p in planes)
            if (p.GetDistanceToPoint(bounds.position) < -bounds.radius) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InsideMainCamera(Bounds bounds)
    {
        Plane[] planes = GetMainCameraFrustumPlanes();
        return planes != null && GeometryUtility.TestPlanesAABB(planes, bounds);
    }

    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static float DistanceXZ(Vector3 a, Vector3 b) => LengthXZ(a - b);

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (aParent == null) return null;
        var open = new List<Transform> { aParent };
        while (open.Count > 0)
        {
            int at = searchType == IterativeSearchType.DepthFirst ? open.Count - 1 : 0;
            Transform t = open[at];
            open.RemoveAt(at);
            if (t != aParent && t.name == aName) return t;
            for (int i = t.childCount - 1; i >= 0; i--)
                if (searchType == IterativeSearchType.DepthFirst) open.Add(t.GetChild(i)); else open.Add(t.GetChild(t.childCount - 1 - i));
        }
        return null;
    }
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same hash in every run.
    public static int GetStableHashCode(this string str)
    {
        // The numbers differ from the game's own stable hash, which uses another algorithm, so a
        // hash made here does not equal the hash the game keeps for the same name.
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}
