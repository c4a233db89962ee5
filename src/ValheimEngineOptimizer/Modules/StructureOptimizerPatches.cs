using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
namespace ValheimEngineOptimizer.Modules {
/// <summary>
/// Caches the result of WearNTear.UpdateSupport per piece and skips the call while every input it
/// read still matches the snapshot taken after the last real run.
/// </summary>
[HarmonyPatch] public static class StructureOptimizerPatches {
 public static bool Enabled = true; public static long CacheHits { get; private set; }
 /// <summary>
 /// Keyed weakly so a destroyed piece's entry can be collected without an explicit removal.
 /// </summary>
 static ConditionalWeakTable<WearNTear,Entry> Entries = new ConditionalWeakTable<WearNTear,Entry>();
 static readonly AccessTools.FieldRef<WearNTear,float> Support = AccessTools.FieldRefAccess<WearNTear,float>("m_support");
 static readonly AccessTools.FieldRef<WearNTear,ZNetView> View = AccessTools.FieldRefAccess<WearNTear,ZNetView>("m_nview");
 static readonly System.Func<WearNTear,float> GetSupport = (System.Func<WearNTear,float>)System.Delegate.CreateDelegate(typeof(System.Func<WearNTear,float>),AccessTools.Method(typeof(WearNTear),"GetSupport"));
 /// <summary>
 /// Bumping the revision invalidates every cached entry at once, because Matches compares against
 /// it.
 /// </summary>
 public static void GeometryChanged(){_geometryRevision++;}
 struct Geometry {
  public Collider Collider; public Vector3 Position,Scale; public Quaternion Rotation; public bool Active,Enabled; public Bounds Bounds;
  /// <summary>
  /// A collider that gained a rigidbody, moved, toggled or changed bounds since capture makes the
  /// cached support stale.
  /// </summary>
  public bool Matches() => Collider!=null && Collider.attachedRigidbody==null && Collider.enabled==Enabled && Collider.gameObject.activeInHierarchy==Active &&
    Collider.transform.position.Equals(Position) && Collider.transform.rotation.Equals(Rotation) && Collider.transform.lossyScale.Equals(Scale) && Collider.bounds.Equals(Bounds);
 }
 struct Dependency { public WearNTear Piece; public float Support; public bool Supports; public WearNTear.MaterialType Material; public Vector3 COM;
  /// <summary>
  /// Neighbour support is compared exactly; any change in a piece this one rested on forces a
  /// recompute.
  /// </summary>
  public bool Matches() => Piece!=null && Piece.m_supports==Supports && Piece.m_materialType==Material && Piece.m_comOffset.Equals(COM) && GetSupport(Piece).Equals(Support); }
 /// <summary>
 /// Snapshot of one UpdateSupport run: the owner's own inputs, every collider its overlap queries
 /// returned, and the pieces those colliders belong to.
 /// </summary>
 sealed class Entry {
  public WearNTear Owner; public Entry Parent; public bool Valid,Queried,Saturated;
  public readonly HashSet<Collider> Captured=new HashSet<Collider>();
  public readonly List<Geometry> Geometry=new List<Geometry>();
  public readonly List<Dependency> Dependencies=new List<Dependency>();
  public readonly HashSet<WearNTear> SeenPieces=new HashSet<WearNTear>();
  public readonly List<Collider> OwnColliders=new List<Collider>();
  public long Revision,ZdoOwner;
  public float Expires,Result;
  public Vector3 Position,Scale,COM;
  public Quaternion Rotation;
  public WearNTear.MaterialType Material;
  public bool Supports,CorrectCOM;
  public bool Matches() {
   // Entries also expire after five seconds of unscaled time, so even unchanged geometry is
   // recomputed periodically.
   if(!Valid || Revision!=_geometryRevision || Time.unscaledTime>=Expires || Owner==null) return false;
   // Only the ZDO owner's result is reused; an ownership change or a support value altered
   // elsewhere drops the entry.
   var view=View(Owner); if(view==null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetOwner()!=ZdoOwner || !Support(Owner).Equals(Result) || Owner.m_materialType!=Material || Owner.m_supports!=Supports || Owner.m_forceCorrectCOMCalculation!=CorrectCOM || !Owner.m_comOffset.Equals(COM) || !Owner.transform.position.Equals(Position) || !Owner.transform.rotation.Equals(Rotation) || !Owner.transform.lossyScale.Equals(Scale)) return false;
   for(var i=0;i<Geometry.Count;i++) if(!Geometry[i].Matches()) return false;
   for(var i=0;i<Dependencies.Count;i++) if(!Dependencies[i].Matches()) return false;
   return true;
  }
  public void Save() {
   Valid=false;var view=View(Owner);
   // Nothing is cached unless the original queried at least once, no query filled its buffer, and
   // the result is a finite positive support.
   if(!Queried || Saturated || float.IsNaN(Support(Owner)) || float.IsInfinity(Support(Owner)) || view==null || !view.IsValid() || !view.IsOwner() || Support(Owner)<=0f) return;
   // The owner's own colliders are added so moving or disabling them also invalidates the entry.
   OwnColliders.Clear();Owner.GetComponentsInChildren(true,OwnColliders);for(var i=0;i<OwnColliders.Count;i++)Captured.Add(OwnColliders[i]);
   Geometry.Clear();Dependencies.Clear();SeenPieces.Clear();
   foreach(var collider in Captured) {
    if(collider==null) continue;
    // A captured collider with a rigidbody can move without bumping the revision, so the entry
    // stays invalid.
    if(collider.attachedRigidbody!=null) return;
    Geometry.Add(new Geometry{Collider=collider,Position=collider.transform.position,Rotation=collider.transform.rotation,Scale=collider.transform.lossyScale,Active=collider.gameObject.activeInHierarchy,Enabled=collider.enabled,Bounds=collider.bounds});
    var piece=collider.GetComponentInParent<WearNTear>();
    if(piece!=null && piece!=Owner && SeenPieces.Add(piece)) Dependencies.Add(new Dependency{Piece=piece,Support=GetSupport(piece),Supports=piece.m_supports,Material=piece.m_materialType,COM=piece.m_comOffset});
   }
   // Valid is set last, so any early return above leaves the entry unusable.
   Position=Owner.transform.position;Rotation=Owner.transform.rotation;Scale=Owner.transform.lossyScale;Result=Support(Owner);Revision=_geometryRevision;ZdoOwner=view.GetZDO().GetOwner();Material=Owner.m_materialType;Supports=Owner.m_supports;CorrectCOM=Owner.m_forceCorrectCOMCalculation;COM=Owner.m_comOffset;Expires=Time.unscaledTime+5f;Valid=true;
   // Buffers are emptied after a save so the captured colliders are not held until the next run.
   Captured.Clear();OwnColliders.Clear();SeenPieces.Clear();
  }
 }
 static long _geometryRevision;
 /// <summary>
 /// Per-thread pointer to the entry whose run is in progress; Parent links form a stack for nested
 /// UpdateSupport calls.
 /// </summary>
 [System.ThreadStatic] static Entry _capturing;
 static float _nextCompatibilityCheck;
 static bool _foreignControl;

 [HarmonyPatch(typeof(WearNTear),"Awake"),HarmonyPostfix] static void Added()=>GeometryChanged();
 [HarmonyPatch(typeof(WearNTear),"OnDestroy"),HarmonyPrefix]
 static void Removed(WearNTear __instance){Entries.Remove(__instance);GeometryChanged();}
 [HarmonyPatch(typeof(WearNTear),"OnPlaced"),HarmonyPostfix] static void Placed()=>GeometryChanged();
 [HarmonyPatch(typeof(WearNTear),"ClearCachedSupport"),HarmonyPostfix]
 static void Cleared(WearNTear __instance){if(Entries.TryGetValue(__instance,out var e))e.Valid=false;}
 [HarmonyPatch(typeof(ZNetScene),"AddInstance"),HarmonyPostfix] static void WorldObjectAdded()=>GeometryChanged();
 [HarmonyPatch(typeof(ZNetScene),"OnDestroy"),HarmonyPostfix]
 static void Reset(){Entries=new ConditionalWeakTable<WearNTear,Entry>();GeometryChanged();_capturing=null;}

 [HarmonyPatch(typeof(WearNTear),"UpdateSupport"),HarmonyPrefix]
 static bool BeforeSupport(WearNTear __instance,out Entry __state){
  __state=null;
  // Only pieces with m_staticPosition are cached; others may move without any of the tracked
  // events.
  if(!Enabled || LargeSceneConfig.SupportCache?.Value!=true || __instance==null || !__instance.m_staticPosition) return true;
  // The check for other mods patching UpdateSupport runs at most every five seconds and is cached
  // in _foreignControl.
  if(Time.unscaledTime>=_nextCompatibilityCheck){
   _nextCompatibilityCheck=Time.unscaledTime+5f;
   _foreignControl=LargeSceneCompatibility.HasForeignControl(typeof(WearNTear),"UpdateSupport");
  }
  if(_foreignControl) return true;
  var entry=Entries.GetValue(__instance,owner=>new Entry{Owner=owner});
  // Returning false skips the original, leaving the previously computed m_support in place.
  if(entry.Matches()){CacheHits++;return false;}
  // A fresh capture starts; the previous entry is pushed as Parent and restored in the finalizer.
  entry.Valid=false;entry.Queried=false;entry.Saturated=false;entry.Captured.Clear();
  entry.Parent=_capturing;_capturing=entry;__state=entry;return true;
 }
 [HarmonyPatch(typeof(WearNTear),"UpdateSupport"),HarmonyPostfix]
 static void AfterSupport(Entry __state){if(__state!=null)__state.Save();}
 [HarmonyPatch(typeof(WearNTear),"UpdateSupport"),HarmonyFinalizer]
 static System.Exception AfterSupportFinally(System.Exception __exception,Entry __state){
  // The finalizer runs even when the original throws, so the capture stack is always popped, and a
  // throwing run never counts as cached.
  if(__state!=null){_capturing=__state.Parent;__state.Parent=null;if(__exception!=null)__state.Valid=false;}
  return __exception;
 }
 [HarmonyPatch(typeof(WearNTear),"UpdateSupport"),HarmonyTranspiler]
 static IEnumerable<CodeInstruction> CaptureQueries(IEnumerable<CodeInstruction> instructions){
  var original=AccessTools.Method(typeof(Physics),"OverlapBoxNonAlloc",new[]{typeof(Vector3),typeof(Vector3),typeof(Collider[]),typeof(Quaternion),typeof(int)});
  var replacement=AccessTools.Method(typeof(StructureOptimizerPatches),nameof(OverlapBox));
  // Redirects every OverlapBoxNonAlloc call inside UpdateSupport to OverlapBox so its results are
  // recorded.
  foreach(var instruction in instructions){if(instruction.Calls(original))instruction.operand=replacement;yield return instruction;}
 }
 static int OverlapBox(Vector3 center,Vector3 halfExtents,Collider[] results,Quaternion orientation,int layerMask){
  var count=Physics.OverlapBoxNonAlloc(center,halfExtents,results,orientation,layerMask);
  if(_capturing!=null){
   _capturing.Queried=true;
   // A full buffer may have dropped hits, so the captured set would be incomplete and the run is
   // marked uncacheable.
   if(count==results.Length){_capturing.Saturated=true;return count;}
   for(var i=0;i<count;i++)_capturing.Captured.Add(results[i]);
  }
  return count;
 }
}
}
