/*
 * Builds and keeps the scene objects that show the plugin's ViewState rails, planks and carts,
 * plus a placement preview for the selected item. Update drives everything: it creates an object
 * for each new id, moves carts along their track, tints objects from health and highlight, and
 * destroys objects whose id no longer appears. Meshes are assembled from boxes and cylinders
 * through RailMesh. Planks prefer a rescaled copy of the game's wood item model and fall back to a
 * built mesh. Materials are created together on first use and listed so Dispose can destroy them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
namespace NorlaLia
{
public sealed class RailVisuals
{
 /// <summary>
 /// objects holds one Record per id across all three kinds, materials collects every material made,
 /// and nextPreview throttles preview rebuilds.
 /// </summary>
 readonly RailPlugin plugin;readonly Dictionary<int,Record> objects=new Dictionary<int,Record>();Material iron,wood,copper,lamp,green,red;GameObject world,preview;float nextPreview;readonly List<Material> materials=new List<Material>();
public RailVisuals(RailPlugin owner){plugin=owner;}
/// <summary>
/// Tries the URP lit shader first and unlit color last, throwing if none exists. Color, metallic
/// and smoothness are set only where the chosen shader has the property, so one call covers both
/// URP and built-in shaders.
/// </summary>
Material Make(string name,Color color,float metal=0)
{Shader s=Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard")??Shader.Find("Universal Render Pipeline/Simple Lit")??Shader.Find("Unlit/Color");if(s==null)throw new InvalidOperationException("Nie znaleziono shadera modeli kolejki");var m=new Material(s){name="SYRIVIO "+name};if(m.HasProperty("_BaseColor"))m.SetColor("_BaseColor",color);if(m.HasProperty("_Color"))m.SetColor("_Color",color);if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",metal);if(m.HasProperty("_Smoothness"))m.SetFloat("_Smoothness",.25f);materials.Add(m);return m;}
/// <summary>
/// iron doubles as the flag for all six materials, which are made together on the first call.
/// </summary>
void Ensure(){if(iron!=null)return;iron=Make("iron",new Color(.23f,.27f,.3f),.7f);wood=Make("wood",new Color(.35f,.19f,.09f));copper=Make("copper",new Color(.72f,.4f,.16f),.65f);lamp=Make("lamp",new Color(1f,.7f,.18f));green=Make("valid preview",new Color(.13f,.8f,.4f));red=Make("invalid preview",new Color(.9f,.12f,.08f));}
/// <summary>
/// Layer 2 is Unity's Ignore Raycast layer, so plain visuals don't block aiming; Target later moves
/// hit targets to layer 0. A null parent leaves the object at the scene root.
/// </summary>
GameObject MeshObject(string name,RailMesh mesh,Transform parent,params Material[] mats)
{var go=new GameObject("SYRIVIO "+name){layer=2};go.transform.SetParent(parent,false);var filter=go.AddComponent<MeshFilter>();filter.sharedMesh=mesh.Finish(name);var render=go.AddComponent<MeshRenderer>();render.sharedMaterials=mats;render.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;return go;}
/// <summary>
/// Emits one rail piece per consecutive point pair. Each side gets three stacked boxes 0.39 from
/// the center line, each 0.01 longer than the pair so joints close. Pairs under 0.001 apart are
/// skipped because LookRotation needs a nonzero direction. Submesh 1 holds rails and submesh 0
/// holds ties.
/// </summary>
RailMesh Track(RailSegment segment)
{var m=new RailMesh(2);
 for(int i=1;i<segment.Points.Length;i++)
 {Vector3 a=Convert3.Unity(segment.Points[i-1]),b=Convert3.Unity(segment.Points[i]),d=b-a;if(d.sqrMagnitude<.000001f)continue;Quaternion rot=Quaternion.LookRotation(d,Vector3.up);Vector3 side=rot*Vector3.right;
  foreach(int s in new[]{-1,1}){Vector3 p=(a+b)/2+side*(s*.39f);m.Box(p+Vector3.up*.03f,new Vector3(.12f,.04f,d.magnitude+.01f),rot,1);m.Box(p+Vector3.up*.08f,new Vector3(.045f,.08f,d.magnitude+.01f),rot,1);m.Box(p+Vector3.up*.13f,new Vector3(.09f,.035f,d.magnitude+.01f),rot,1);}
  // Puts ties on about a quarter of the pairs: 9 points give 8 pairs and a step of max(2, 8/4)=2,
  // so ties land on pairs 1, 3, 5 and 7.
  if(i%Math.Max(2,(segment.Points.Length-1)/4)==1)m.Box((a+b)/2-Vector3.up*.035f,new Vector3(1.13f,.13f,.2f),rot,0);
 }
 return m;
}
/// <summary>
/// Wheels are separate children named "SYRIVIO wheel" so Update can find and spin them, while
/// floor, axles and struts share one body mesh.
/// </summary>
GameObject Cart(Transform parent)
{var root=new GameObject("SYRIVIO Wagonik");root.layer=2;root.transform.SetParent(parent,false);var m=new RailMesh(2);var rot=Quaternion.identity;m.Box(new Vector3(0,.35f,0),new Vector3(.9f,.15f,1.5f),rot,0);m.Bin();
 foreach(float z in new[]{-.58f,.58f})
 {m.Cylinder(new Vector3(0,.28f,z),.06f,1.05f,Quaternion.Euler(0,0,90),0,12);
  foreach(float x in new[]{-.47f,.47f})
  {var wm=new RailMesh(2);wm.Cylinder(Vector3.zero,.21f,.13f,Quaternion.Euler(0,0,90),0,12);wm.Cylinder(new Vector3(Mathf.Sign(x)*.075f,0,0),.08f,.025f,Quaternion.Euler(0,0,90),1,12);wm.Box(new Vector3(Mathf.Sign(x)*.09f,0,0),new Vector3(.02f,.04f,.33f),rot,1);var wheel=MeshObject("wheel",wm,root.transform,iron,copper);wheel.transform.localPosition=new Vector3(x,.32f,z);
   // Each wheel position adds an upright strut tilted 12° outward on its side, in submesh 1.
   m.Box(new Vector3(x,.86f,z),new Vector3(.045f,.5f,.07f),Quaternion.Euler(0,0,x>0?-12:12),1);
  }
 }
 // Submesh 0 takes iron and submesh 1 copper.
 var hull=MeshObject("cart body",m,root.transform,iron,copper);
 var lanterns=new RailMesh(1);lanterns.Cylinder(new Vector3(0,.78f,.88f),.11f,.2f,rot,0,12);MeshObject("lantern",lanterns,root.transform,lamp);
 return root;
}
/// <summary>
/// Recursively mirrors a prefab's transforms and mesh renderers under parent. Each copy gets its
/// own mesh instance, so DestroyModel can free it without touching the prefab's mesh; materials
/// stay shared.
/// </summary>
static GameObject CopyMeshes(Transform source,Transform parent)
{
 if(source==null)return null;var go=new GameObject(source.name){layer=2};go.SetActive(true);go.transform.SetParent(parent,false);go.transform.localPosition=source.localPosition;go.transform.localRotation=source.localRotation;go.transform.localScale=source.localScale;
 var filter=source.GetComponent<MeshFilter>();var render=source.GetComponent<MeshRenderer>();if(filter!=null&&filter.sharedMesh!=null&&render!=null){var copy=go.AddComponent<MeshFilter>();copy.sharedMesh=UnityEngine.Object.Instantiate(filter.sharedMesh);var target=go.AddComponent<MeshRenderer>();target.sharedMaterials=render.sharedMaterials;target.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;}
 foreach(Transform child in source)CopyMeshes(child,go.transform);
 return go;
}
/// <summary>
/// Merges all mesh bounds, inactive children included, into root's local space by transforming each
/// box's eight corners. Returns false when no filter has a mesh.
/// </summary>
static bool LocalBounds(GameObject root,out Bounds bounds)
{
 bounds=new Bounds();bool any=false;Matrix4x4 toLocal=root.transform.worldToLocalMatrix;
 foreach(MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
 {
  if(f.sharedMesh==null)continue;Bounds b=f.sharedMesh.bounds;Matrix4x4 m=toLocal*f.transform.localToWorldMatrix;
  for(int i=0;i<8;i++)
  {
   // Bits 0, 1 and 2 of i pick min or max on x, y and z, so i=5 (binary 101) gives (max.x, min.y,
   // max.z).
   var c=new Vector3((i&1)==0?b.min.x:b.max.x,(i&2)==0?b.min.y:b.max.y,(i&4)==0?b.min.z:b.max.z);
   var p=m.MultiplyPoint3x4(c);if(!any){bounds=new Bounds(p,Vector3.zero);any=true;}else bounds.Encapsulate(p);
  }
 }
 return any;
}
Transform PlankSource()
{
 // Returns the first visual prefab of the wood item that has a mesh, or null when the item, its
 // prefab list or every mesh is missing.
 var it=plugin.Bridge.Item(RailCrafting.WoodItem);if(it==null||it.visualItemPrefabs==null)return null;
 foreach(var prefab in it.visualItemPrefabs)if(prefab!=null&&prefab.GetComponentsInChildren<MeshFilter>(true).Any(f=>f.sharedMesh!=null))return prefab.transform;
 return null;
}
GameObject PlankVisual(Transform parent)
{
 Ensure();
 try
 {
  var source=PlankSource();
  if(source!=null)
  {
   var model=CopyMeshes(source,parent);
   if(model!=null)
   {
    model.transform.localPosition=Vector3.zero;model.transform.localRotation=Quaternion.identity;model.transform.localScale=Vector3.one;
    // A zero-size axis would divide by zero in the scaling below, so such a model goes to the
    // built fallback.
    if(LocalBounds(model,out Bounds b)&&b.size.x>=.0001f&&b.size.z>=.0001f&&b.size.y>=.0001f)
    {
     // The 1.15 margin counts a model as long along x only when it is clearly longer than along z.
     bool longAxisX=b.size.x>b.size.z*1.15f;
     // When the model is long along x, x is scaled to Length and z to Width, and the 90° yaw then
     // turns that length onto local z as in the fallback. Height is clamped to 0.05–6 so odd
     // source thicknesses can't flatten or stretch it wildly.
     float along=(longAxisX?RailPlankRules.Length:RailPlankRules.Width)/b.size.x,height=Mathf.Clamp(RailPlankRules.Thickness/b.size.y,.05f,6),across=(longAxisX?RailPlankRules.Width:RailPlankRules.Length)/b.size.z;
     Vector3 scale=new Vector3(along,height,across);var rot=longAxisX?Quaternion.Euler(0,90,0):Quaternion.identity;
     model.transform.localScale=scale;model.transform.localRotation=rot;var scaledCenter=rot*Vector3.Scale(scale,new Vector3(b.center.x,0,b.center.z));
     // Cancels the scaled, rotated bounds center in x and z and puts the model's top surface at
     // local y=0.
     model.transform.localPosition=new Vector3(-scaledCenter.x,-b.max.y*height,-scaledCenter.z);return model;
    }
    // Reached when the bounds were unusable; the copy and its meshes are freed before falling
    // back.
    DestroyModel(model);
   }
  }
 }
 catch(Exception e){plugin.LogError("Model deski z gry",e);} 
 // Also used after any exception, which is logged: a main board plus three thin strips along its
 // length.
 var fallback=new RailMesh(2);fallback.Box(new Vector3(0,-.05f,0),new Vector3(RailPlankRules.Width,RailPlankRules.Thickness,RailPlankRules.Length),Quaternion.identity,0);foreach(float x in new[]{-.42f,0,.42f})fallback.Box(new Vector3(x,.01f,0),new Vector3(.025f,.015f,2.304f),Quaternion.identity,0);return MeshObject("deska",fallback,parent,wood);
}
/// <summary>
/// Gives a handheld model for an item id: a nine-point straight rail 1.6 long, a cart, or, for any
/// other id, a plank lifted by half its thickness. Each is scaled to 0.35.
/// </summary>
public GameObject ItemModel(string id,Transform parent)
{
 Ensure();GameObject root;
 if(id==RailCrafting.RailItem)
 {
  RailSegment seg=new RailSegment{Points=new V3[9]};for(int i=0;i<9;i++)seg.Points[i]=new V3(0,0,i*.2f-.8f);root=MeshObject("rail item",Track(seg),parent,wood,iron);
 }
 else if(id==RailCrafting.CartItem){root=Cart(parent);}
 else
 {
  root=new GameObject("SYRIVIO deska item");root.layer=2;root.transform.SetParent(parent,false);var plank=PlankVisual(root.transform);if(plank!=null)plank.transform.localPosition+=Vector3.up*(RailPlankRules.Thickness*.5f);
 }
 root.transform.localScale=Vector3.one*.35f;return root;
}
/// <summary>
/// Moves the object to layer 0 so raycasts hit it and tags it with kind and id through
/// RailHitTarget. Rails collide with their exact track mesh, planks with a box the size of the
/// fallback plank, and carts with a fixed box around the body.
/// </summary>
static void Target(GameObject go,RailTargetKind kind,int id)
{
 go.layer=0;
 var c=go.AddComponent<RailHitTarget>();c.Kind=kind;c.Id=id;
 // Needs go itself to carry the MeshFilter, as objects from MeshObject do.
 if(kind==RailTargetKind.Rail){go.AddComponent<MeshCollider>().sharedMesh=go.GetComponent<MeshFilter>().sharedMesh;}
 else if(kind==RailTargetKind.Plank){var b=go.AddComponent<BoxCollider>();b.center=new Vector3(0,-.05f,0);b.size=new Vector3(RailPlankRules.Width,RailPlankRules.Thickness,RailPlankRules.Length);}
 else{var b=go.AddComponent<BoxCollider>();b.center=new Vector3(0,.65f,0);b.size=new Vector3(1.2f,1.25f,1.85f);}
}
/// <summary>
/// Reconciles scene objects with ViewState on each call: ids are collected as seen, missing ones
/// created, existing ones updated, and leftovers destroyed at the end. A null state clears
/// everything.
/// </summary>
public void Update()
{
 var s=plugin.ViewState;if(s==null)
 {Clear();return;}Ensure();if(world==null)world=new GameObject("SYRIVIO Kolejka world");
 var seen=new HashSet<int>();
 foreach(RailSegment r in s.Rails)
 {seen.Add(r.Id);if(!objects.ContainsKey(r.Id)){var go=MeshObject("track "+r.Id,Track(r),world.transform,wood,iron);Target(go,RailTargetKind.Rail,r.Id);objects[r.Id]=new Record{Object=go,Kind=RailTargetKind.Rail};}Health(objects[r.Id],r.Health);}
 foreach(RailPlank p in s.Planks)
 {seen.Add(p.Id);if(!objects.ContainsKey(p.Id)){var go=new GameObject("SYRIVIO Deska "+p.Id);go.layer=0;go.transform.SetParent(world.transform,false);PlankVisual(go.transform);Target(go,RailTargetKind.Plank,p.Id);go.transform.position=Convert3.Unity(p.Position);go.transform.rotation=Quaternion.Euler(0,p.Yaw,0);objects[p.Id]=new Record{Object=go,Kind=RailTargetKind.Plank};}Health(objects[p.Id],p.Health);}
 foreach(RailCart c in s.Carts)
 {
  // A cart whose rail is missing is skipped but still marked seen, so its object stays frozen at
  // its last pose.
  seen.Add(c.Id);RailSegment track=s.Track(c.Rail);if(track==null)continue;
  // Multiplying the tangent by Direction turns the cart to face its travel direction.
  V3 tangent;V3 pos=track.Sample(c.Distance,out tangent);Vector3 wp=Convert3.Unity(pos),fwd=Convert3.Unity(tangent)*c.Direction;Quaternion q=Quaternion.LookRotation(fwd,Vector3.up);
  if(!objects.ContainsKey(c.Id)){var go=Cart(world.transform);go.transform.position=wp;go.transform.rotation=q;Target(go,RailTargetKind.Cart,c.Id);objects[c.Id]=new Record{Object=go,Kind=RailTargetKind.Cart};}
  // The gap measured before moving, times the share of it closed this frame, drives the wheel
  // spin.
  var body=objects[c.Id];float delta=Vector3.Distance(body.Object.transform.position,wp)*(NetworkServer.active?1:Mathf.Min(1,Time.deltaTime*20));
  // The server snaps to the sampled point. Clients close deltaTime×20 of the gap, capped at 1; at
  // 60 fps that is a third of the remaining gap per frame.
  body.Object.transform.position=NetworkServer.active?wp:Vector3.Lerp(body.Object.transform.position,wp,Mathf.Min(1,Time.deltaTime*20));
  body.Object.transform.rotation=Quaternion.Slerp(body.Object.transform.rotation,q,Mathf.Min(1,Time.deltaTime*15));
  // Degrees = distance / 0.21 radius × Mathf.Rad2Deg, so 0.21 of travel turns a wheel 57.3°.
  if(c.Running)foreach(Transform child in body.Object.transform)if(child.name=="SYRIVIO wheel")child.Rotate(Vector3.right,delta/.21f*Mathf.Rad2Deg*c.Direction,Space.Self);
  Health(body,c.Health);
 }
 // Keys are copied first because entries are removed inside the loop.
 foreach(int id in new List<int>(objects.Keys))if(!seen.Contains(id)){DestroyModel(objects[id].Object);objects.Remove(id);}
 // When the preview conditions fail, the preview and hint are cleared on every call.
 if(plugin.Gameplay&&RailCrafting.IsProduct(plugin.SelectedItem)&&!plugin.LocalPlayer.PlayerEquipment.HasCarriable())PreviewPlacement();else HidePreview();
}
/// <summary>
/// A health drop starts a 0.15 s flash. Tint 2 means flash, 1 highlight and 0 neither, and
/// renderers are rewritten only when the tint changes. Flash expiry is noticed on a later call.
/// </summary>
void Health(Record r,float h)
{if(h<r.Health)r.Flash=Time.unscaledTime+.15f;r.Health=h;int tint=r.Flash>Time.unscaledTime?2:r.Highlight?1:0;if(r.Tint==tint)return;r.Tint=tint;
 if(r.Renderers==null)r.Renderers=r.Object.GetComponentsInChildren<MeshRenderer>();
 // Clearing the block and setting it again removes the override, restoring the materials' own
 // colors. Both color names are set to cover URP and built-in shaders.
 var block=new MaterialPropertyBlock();foreach(var rend in r.Renderers)
 {block.Clear();if(r.Flash>Time.unscaledTime||r.Highlight){Color c=r.Flash>Time.unscaledTime?new Color(1,.3f,.15f):new Color(.8f,.75f,.48f);block.SetColor("_BaseColor",c);block.SetColor("_Color",c);}rend.SetPropertyBlock(block);}
}
/// <summary>
/// Only sets the flag; the tint changes when Update next reaches Health for this id. Unknown ids
/// are ignored.
/// </summary>
public void Highlight(int id,bool value){if(objects.TryGetValue(id,out var r))r.Highlight=value;}
void PreviewPlacement()
{
 // Rebuilds at most every 0.08 s of unscaled time, always destroying the previous preview first.
 if(Time.unscaledTime<nextPreview)return;nextPreview=Time.unscaledTime+.08f;HidePreview();
 // With no aimed surface within 4.5 the preview stays hidden and the hint empty.
 if(!RailTerrain.Aim(plugin.LocalPlayer,4.5f,out RaycastHit hit))return;
 var plan=RailTerrain.Plan(plugin.ViewState,plugin.SelectedItem,hit.point,plugin.LocalPlayer.fpsCameraTarget.eulerAngles.y);
 plugin.PlacementHint=plan.Valid?"LPM — postaw "+RailCrafting.Label(plan.Item):plan.Reason;
 if(plan.Item==RailCrafting.PlankItem)
 {preview=new GameObject("SYRIVIO deska preview");PlankVisual(preview.transform);preview.transform.position=plan.Position;preview.transform.rotation=Quaternion.Euler(0,plan.Yaw,0);}
 else if(plan.Item==RailCrafting.RailItem&&plan.Segment!=null&&plan.Valid){preview=MeshObject("preview",Track(plan.Segment),null,green,green);}
 else
 {
  preview=plan.Item==RailCrafting.CartItem?Cart(null):ItemModel(RailCrafting.RailItem,null);preview.transform.position=plan.Position;preview.transform.rotation=Quaternion.Euler(0,plan.Yaw,0);
  // When the plan names a track, the cart turns to the track tangent at its planned distance
  // instead of the plan's yaw.
  if(plan.Item==RailCrafting.CartItem&&plan.Track!=0){var track=plugin.ViewState.Track(plan.Track);V3 tangent;track.Sample(plan.Distance,out tangent);preview.transform.rotation=Quaternion.LookRotation(Convert3.Unity(tangent)*plan.Direction,Vector3.up);}
 }
 // For non-rail items and refused rails every material slot turns green or red.
 if((plan.Item!=RailCrafting.RailItem||!plan.Valid)&&preview!=null){foreach(MeshRenderer r in preview.GetComponentsInChildren<MeshRenderer>()){var m=new Material[r.sharedMaterials.Length];for(int i=0;i<m.Length;i++)m[i]=plan.Valid?green:red;r.sharedMaterials=m;}}
}
/// <summary>
/// Also empties the placement hint.
/// </summary>
public void HidePreview(){if(preview!=null){DestroyModel(preview);preview=null;}plugin.PlacementHint="";}
/// <summary>
/// Destroys every mesh under go along with it, so callers should pass only objects whose meshes
/// they own, such as MeshObject results and CopyMeshes copies.
/// </summary>
static void DestroyModel(GameObject go)
{if(go==null)return;foreach(var f in go.GetComponentsInChildren<MeshFilter>(true))if(f.sharedMesh!=null)UnityEngine.Object.Destroy(f.sharedMesh);UnityEngine.Object.Destroy(go);}
/// <summary>
/// Materials are kept, so a later Update can rebuild everything.
/// </summary>
public void Clear()
{HidePreview();foreach(var r in objects.Values)DestroyModel(r.Object);objects.Clear();if(world!=null)UnityEngine.Object.Destroy(world);world=null;}
/// <summary>
/// Destroys every material made by Make.
/// </summary>
public void Dispose()
{Clear();foreach(var m in materials)UnityEngine.Object.Destroy(m);materials.Clear();}
/// <summary>
/// Tint starts at -1 so the first Health call always applies a block. Health starts at 1, so a
/// first value below 1 flashes.
/// </summary>
sealed class Record
{public GameObject Object;public RailTargetKind Kind;public float Health=1,Flash;public bool Highlight;public int Tint=-1;public MeshRenderer[] Renderers;}
}
}
