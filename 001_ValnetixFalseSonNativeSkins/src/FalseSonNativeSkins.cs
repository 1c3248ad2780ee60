/*
 * Adds extra False Son skins built from files next to the plugin. A JSON manifest names each
 * skin's hash-checked meshes, textures and icon. Awake makes the skin catalog wait on this type's
 * startup step. That step runs Register under a 60-second guard; on failure, Rollback undoes any
 * skin-list change still in place. Register checks the native body and display models, then builds
 * one SkinDef per manifest entry with a separate body and maul mesh and a hidden cloth mesh. It
 * appends the new skins to both controllers only after every entry has baked; SyncDisplay later
 * copies the body list onto the display.
 */
using System.Collections; using System.Collections.Generic; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Security.Cryptography; using System.Text; using BepInEx;
using R2API; using R2API.Utils;
using RoR2; using RoR2.UI.MainMenu;
using UnityEngine; using UnityEngine.AddressableAssets; using UnityEngine.Rendering; using UnityEngine.ResourceManagement.AsyncOperations;
namespace Valnetix.FalseSonNativeSkins {
[BepInPlugin(Guid, "False Son - Native Skin Additions", Version)]
[BepInDependency(R2API.R2API.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(LanguageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
public sealed class FalseSonNativeSkins : BaseUnityPlugin {
    /// <summary>
    /// Guid is the BepInEx plugin identity used by the attribute above; Version is reported with
    /// it.
    /// </summary>
    public const string Guid = "valnetix.falseson.native-skins", Version = "0.1.1";
    /// <summary>
    /// instance lets the static startup step reach the loaded plugin. deadline is an absolute
    /// realtime value checked by the guard. registered becomes true only after both skin lists are
    /// committed, and it gates SyncDisplay.
    /// </summary>
    static FalseSonNativeSkins instance; string folder; float deadline; bool registered;
    /// <summary>
    /// retained holds every Addressables handle Load has opened; ownedSkins collects baked SkinDefs
    /// in manifest order until they are committed together.
    /// </summary>
    readonly List<AsyncOperationHandle> retained=new List<AsyncOperationHandle>(); readonly List<SkinDef> ownedSkins=new List<SkinDef>();
    /// <summary>
    /// The original arrays let Rollback restore each controller. The committed arrays let it check
    /// by reference that the list it would undo is still the one this plugin set.
    /// </summary>
    ModelSkinController bodyController, displayController; SkinDef[] originalBody, committedBody, originalDisplay, committedDisplay;
    /// <summary>
    /// These classes mirror the manifest JSON for JsonUtility, which fills only serializable types
    /// through public fields; a missing JSON field leaves the matching reference null, and Register
    /// and Read reject that.
    /// </summary>
    [System.Serializable] public sealed class FileEntry { public string file; public string sha256; }
    [System.Serializable] public sealed class Surface { public FileEntry mesh; public FileEntry albedo; public FileEntry normal; }
    [System.Serializable] public sealed class Entry { public string skinId,name,revision; public Surface body,maul; public FileEntry icon; }
    [System.Serializable] public sealed class Manifest { public int schema; public Entry[] skins; }
    /// <summary>
    /// InjectDependency makes the SkinCatalog initializer wait for InitializeSkins, so the added
    /// skins are on the controller before the catalog gathers skins.
    /// </summary>
    void Awake(){ instance=this; folder=Path.GetDirectoryName(Info.Location); SystemInitializerInjector.InjectDependency(typeof(SkinCatalog),typeof(FalseSonNativeSkins)); RoR2Application.onLoad+=SyncDisplay; MainMenuController.OnMainMenuInitialised+=SyncDisplay; }
    /// <summary>
    /// This runs after the body and survivor catalogs because Register looks up the body prefab and
    /// survivor def. With no plugin instance it yields an empty sequence. The failure callback
    /// rolls back first, then logs.
    /// </summary>
    [SystemInitializer(typeof(BodyCatalog), typeof(SurvivorCatalog))] static IEnumerator InitializeSkins(){ if(!instance) return Empty(); instance.deadline=Time.realtimeSinceStartup+60f; return StartupGuard.Run(instance.Register,()=>Time.realtimeSinceStartup>instance.deadline,ex=>{instance.Rollback();instance.Logger.LogError("FALSESON_NATIVE_SKINS_DISABLED "+ex);}); }
    static IEnumerator Empty(){ yield break; }
    /// <summary>
    /// A controller's list is restored only when it still holds the exact array this plugin
    /// assigned, so a list replaced by other code afterwards is left alone.
    /// </summary>
    void Rollback(){ registered=false; if(bodyController && bodyController.skins==committedBody) bodyController.skins=originalBody; if(displayController && displayController.skins==committedDisplay) displayController.skins=originalDisplay; }
    /// <summary>
    /// An entry must name a bare file in the plugin folder: any directory part or ".." is refused,
    /// and the hash must be 64 characters long.
    /// </summary>
    byte[] Read(FileEntry entry){ if(entry==null||string.IsNullOrWhiteSpace(entry.file)||Path.GetFileName(entry.file)!=entry.file||entry.file.Contains("..")||entry.sha256==null||entry.sha256.Length!=64)throw new InvalidDataException("Invalid asset entry");
      // Files must hold between 1 byte and 64 MiB (67108864 = 64 × 1024 × 1024).
      string path=Path.Combine(folder,entry.file); long n=new FileInfo(path).Length; if(n<1||n>67108864)throw new InvalidDataException("Asset size out of bounds: "+entry.file);
      // The digest becomes lowercase hex with no dashes and is compared exactly, so a manifest
      // hash written in uppercase also fails as a mismatch.
      byte[] data=File.ReadAllBytes(path); using(SHA256 sha=SHA256.Create()) if(System.BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant()!=entry.sha256)throw new InvalidDataException("Asset hash mismatch: "+entry.file); return data; }
    IEnumerator Load<T>(object key,System.Action<T> assign) where T:Object {
      // The coroutine polls once per frame until the load finishes; the handle is kept in retained
      // rather than released here.
      var handle=Addressables.LoadAssetAsync<T>(key); retained.Add(handle); while(!handle.IsDone) yield return null;
      if(handle.Status!=AsyncOperationStatus.Succeeded || !handle.Result) throw new System.InvalidOperationException("Native asset unavailable: "+typeof(T).Name); assign(handle.Result);
    }
    /// <summary>
    /// Register does every check and every bake before it changes a controller. Any exception
    /// before the commit at the end leaves the skin lists untouched.
    /// </summary>
    IEnumerator Register(){
      var manifest=JsonUtility.FromJson<Manifest>(File.ReadAllText(Path.Combine(folder,"false-son-native-assets.json")));
      // Only schema 1 with one to seven skins is accepted.
      if(manifest==null||manifest.schema!=1||manifest.skins==null||manifest.skins.Length<1||manifest.skins.Length>7)throw new InvalidDataException("Invalid False Son native manifest");
      // Every id needs the fixed prefix plus a name and revision, and no two entries may share an
      // id.
      if(manifest.skins.Any(e=>e==null||string.IsNullOrWhiteSpace(e.skinId)||!e.skinId.StartsWith("ValnetixFalseSonE",System.StringComparison.Ordinal)||string.IsNullOrWhiteSpace(e.name)||string.IsNullOrWhiteSpace(e.revision))||manifest.skins.Select(e=>e.skinId).Distinct().Count()!=manifest.skins.Length)throw new InvalidDataException("Invalid or duplicate skin identity");
      GameObject prefab=BodyCatalog.FindBodyPrefab("FalseSonBody"); if(!prefab || !prefab.GetComponent<ModelLocator>()) throw new System.InvalidOperationException("False Son body unavailable");
      GameObject rootObject=prefab.GetComponent<ModelLocator>().modelTransform.gameObject; bodyController=rootObject.GetComponent<ModelSkinController>();
      if(!bodyController || bodyController.skins==null || bodyController.skins.Length==0) throw new System.InvalidOperationException("Native skin list unavailable");
      // An existing skin whose name equals a manifest id means the pack is already present, so
      // startup stops instead of adding it twice.
      originalBody=bodyController.skins; if(originalBody.Any(s=>s&&manifest.skins.Any(e=>e.skinId==s.name)))throw new System.InvalidOperationException("Duplicate native pack registration");
      // The first native skin serves as the base skin and the source of renderer settings; its
      // parameters come from the field or, failing that, from its Addressables key.
      var native=originalBody[0]; SkinDefParams nativeParameters=native.skinDefParams;
      if(!nativeParameters && native.skinDefParamsAddress!=null && native.skinDefParamsAddress.RuntimeKeyIsValid()) yield return Load<SkinDefParams>(native.skinDefParamsAddress.RuntimeKey,v=>nativeParameters=v);
      if(!nativeParameters) throw new System.InvalidOperationException("Native parameters unavailable");
      var all=NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(rootObject,true,nativeParameters);
      // Single throws unless exactly one renderer has each name, so a renamed or duplicated
      // renderer stops startup.
      var renderers=new[]{all.Single(r=>r.name=="FalseSon_Body"),all.Single(r=>r.name=="L_FalseSon_Weapon")}; var clothRenderer=all.Single(r=>r.name=="FalseSon_Cloth");
      var references=new Mesh[2]; var materialRefs=new Material[2]; var info=new CharacterModel.RendererInfo[2];
      for(int i=0;i<2;i++){
        // For body (0) and maul (1), the reference mesh comes from the native replacement, then
        // its address, then the renderer's own shared mesh.
        var target=renderers[i]; var mr=nativeParameters.meshReplacements.FirstOrDefault(r=>r.renderer==target); references[i]=mr.mesh;
        if(!references[i] && mr.meshAddress!=null && mr.meshAddress.RuntimeKeyIsValid()) yield return Load<Mesh>(mr.meshAddress.RuntimeKey,v=>references[i]=v); if(!references[i])references[i]=target.sharedMesh;
        // First throws when the native parameters lack a renderer info for this renderer; the
        // default material follows the same three-step fallback as the mesh.
        info[i]=nativeParameters.rendererInfos.First(r=>r.renderer==target); materialRefs[i]=info[i].defaultMaterial;
        if(!materialRefs[i] && info[i].defaultMaterialAddress!=null && info[i].defaultMaterialAddress.RuntimeKeyIsValid()) yield return Load<Material>(info[i].defaultMaterialAddress.RuntimeKey,v=>materialRefs[i]=v); if(!materialRefs[i])materialRefs[i]=target.sharedMaterial;
        // Imported meshes are validated against the native 70-bone rig, so the renderer and its
        // reference bindposes must both have 70 entries.
        if(!references[i] || !materialRefs[i] || !materialRefs[i].shader || target.bones.Length!=70 || references[i].bindposes.Length!=70)throw new System.InvalidOperationException("Native renderer contract differs: "+target.name);
      }
      var survivor=SurvivorCatalog.FindSurvivorDefFromBody(prefab); if(!survivor || !survivor.displayPrefab) throw new System.InvalidOperationException("False Son display unavailable");
      var displayModel=survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true); if(!displayModel) throw new System.InvalidOperationException("False Son display model unavailable");
      // Each display renderer must list the same bone names in the same order as the body
      // renderer, null bones counting as empty names, so the imported bone indices also fit the
      // display model.
      foreach(var target in renderers){ var match=NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(displayModel,true,null).Single(r=>r.name==target.name); if(match.bones.Length!=70||!match.bones.Select(b=>b?b.name:"").SequenceEqual(target.bones.Select(b=>b?b.name:"")))throw new System.InvalidOperationException("Display bone order differs: "+target.name);}
      displayController=displayModel.GetComponent<ModelSkinController>()??displayModel.gameObject.AddComponent<ModelSkinController>();
      originalDisplay=displayController.skins;

      foreach(var entry in manifest.skins){
        var surfaces=new[]{entry.body,entry.maul}; var newInfo=new CharacterModel.RendererInfo[2]; var replacements=new List<SkinDefParams.MeshReplacement>();
        for(int i=0;i<2;i++){
          // Both the body and the separate maul surface are required; a missing one aborts the
          // whole pack.
          if(surfaces[i]==null)throw new InvalidDataException("Missing body or separate maul");
          var mesh=ReadMesh(Read(surfaces[i].mesh),renderers[i],references[i]); mesh.name=entry.skinId+(i==0?"_Body":"_Maul");
          // The material copies the native one, keeping its shader, and then overrides the listed
          // properties.
          var material=new Material(materialRefs[i]){name=mesh.name+"_Material"};
          // Albedo is decoded as sRGB (linear false) and the normal map as linear data (true).
          material.SetTexture("_MainTex",Texture(Read(surfaces[i].albedo),false));
          material.SetTexture("_NormalTex",Texture(Read(surfaces[i].normal),true));
          material.SetColor("_Color",Color.white); material.SetFloat("_NormalStrength",0.45f); material.SetFloat("_Smoothness",0.35f);
          material.SetFloat("_SpecularStrength",0.3f); material.SetFloat("_SpecularExponent",8f);
          // Emission is zeroed, and the flowmap, forced-specular and limb-removal features are
          // turned off by keyword and by property.
          material.SetTexture("_EmTex",Texture2D.blackTexture); material.SetFloat("_EmPower",0f);
          foreach(string keyword in new[]{"FLOWMAP","FORCE_SPEC","LIMBREMOVAL"}) material.DisableKeyword(keyword);
          material.SetFloat("_FlowmapOn",0f); material.SetFloat("_FlowEmissionStrength",0f); material.SetFloat("_ForceSpecOn",0f); material.SetFloat("_LimbRemovalOn",0f);
          var rendererInfo=info[i]; rendererInfo.defaultMaterial=material; rendererInfo.defaultMaterialAddress=new AssetReferenceT<Material>("");
          newInfo[i]=rendererInfo;
          replacements.Add(new SkinDefParams.MeshReplacement{renderer=renderers[i],mesh=mesh,meshAddress=new AssetReferenceT<Mesh>("")});
        }
        // A mesh with no vertices or triangles draws nothing, so these skins hide the native cloth
        // renderer.
        var owningEmptyMesh=new Mesh{name=entry.skinId+"_ReplacedCloth"}; owningEmptyMesh.vertices=System.Array.Empty<Vector3>(); owningEmptyMesh.triangles=System.Array.Empty<int>();
        replacements.Add(new SkinDefParams.MeshReplacement{renderer=clothRenderer,mesh=owningEmptyMesh,meshAddress=new AssetReferenceT<Mesh>("")});
        var p=ScriptableObject.CreateInstance<SkinDefParams>(); p.rendererInfos=newInfo; p.meshReplacements=replacements.ToArray();
        // The display name is registered under the upper-cased id with " (Playtest)" appended.
        var sd=ScriptableObject.CreateInstance<SkinDef>(); sd.name=entry.skinId; sd.nameToken=entry.skinId.ToUpperInvariant(); LanguageAPI.Add(sd.nameToken,entry.name+" (Playtest)");
        sd.rootObject=rootObject; sd.baseSkins=new[]{native}; sd.skinDefParams=p; sd.skinDefParamsAddress=new AssetReferenceT<SkinDefParams>(""); sd.unlockableDef=null;
        // The icon sprite covers the whole decoded texture with a centred pivot.
        var icon=Texture(Read(entry.icon),false); sd.icon=Sprite.Create(icon,new Rect(0,0,icon.width,icon.height),new Vector2(.5f,.5f));
        // The bake is only attempted when a fresh SkinDefParams starts with all four other
        // replacement collections non-null.
        if(p.gameObjectActivations==null || p.lightReplacements==null || p.projectileGhostReplacements==null || p.minionSkinReplacements==null)throw new System.InvalidOperationException("Native SkinDefParams collection defaults changed");
        // Each skin bakes in turn; a bake that yields no runtime skin aborts startup before any
        // list is changed.
        yield return sd.BakeAsync(); if(sd.runtimeSkin==null)throw new System.InvalidOperationException("Private bake failed: "+entry.skinId);
        ownedSkins.Add(sd); Logger.LogInfo("FALSESON_NATIVE_SKIN_PREPARED id="+entry.skinId+" revision="+entry.revision+" separateMaul=true");
      }
      // The body list must still be the array read earlier, or the commit would drop skins that
      // other code added meanwhile.
      if(bodyController.skins!=originalBody)throw new System.InvalidOperationException("Skin list changed during native-pack startup");
      // Native skins stay first and new skins follow in manifest order; the display gets its own
      // copy of the same array contents.
      committedBody=originalBody.Concat(ownedSkins).ToArray(); committedDisplay=(SkinDef[])committedBody.Clone(); bodyController.skins=committedBody; displayController.skins=committedDisplay; registered=true;
      Logger.LogInfo("FALSESON_NATIVE_SKINS_REGISTERED count="+ownedSkins.Count+" nativeAnimatorRetained=true");
    }
    /// <summary>
    /// LoadImage replaces the 2×2 placeholder with the image's real size; the texture has mipmaps,
    /// trilinear filtering, anisotropy 4, and stays readable.
    /// </summary>
    static Texture2D Texture(byte[] data,bool linear){var t=new Texture2D(2,2,TextureFormat.RGBA32,true,linear){filterMode=FilterMode.Trilinear,anisoLevel=4};if(!ImageConversion.LoadImage(t,data,false))throw new InvalidDataException("Texture decode failed");return t;}
    static bool Finite(float v)=>!(float.IsNaN(v)||float.IsInfinity(v));
    /// <summary>
    /// Every mesh float passes through here, so a NaN or infinity anywhere in the file rejects the
    /// mesh.
    /// </summary>
    static float Float(BinaryReader r){float v=r.ReadSingle();if(!Finite(v))throw new InvalidDataException("Non-finite mesh value");return v;}
    /// <summary>
    /// Layout: "PWE2", then vertex, index and bone counts, 70 length-prefixed UTF-8 bone names, 70
    /// bindposes of 16 floats, 64-byte vertices and 4-byte indices. With 9 vertices, 9 indices and
    /// 8-byte names, the length is 16 + 70 × 12 + 4480 + 576 + 36 = 5948.
    /// </summary>
    static Mesh ReadMesh(byte[] bytes,SkinnedMeshRenderer renderer,Mesh reference){using(var r=new BinaryReader(new MemoryStream(bytes,false))){
      if(Encoding.ASCII.GetString(r.ReadBytes(4))!="PWE2")throw new InvalidDataException("Mesh signature");
      int vc=r.ReadInt32(),ic=r.ReadInt32(),bc=r.ReadInt32();
      // Index count must be a multiple of three; bone count must be exactly 70 and equal the
      // renderer's.
      if(vc<3||vc>100000||ic<3||ic>600000||ic%3!=0||bc!=70||renderer.bones.Length!=bc)throw new InvalidDataException("Mesh dimensions");
      var names=new int[bc]; var seen=new HashSet<int>();
      for(int i=0;i<bc;i++){int n=r.ReadInt32(); if(n<1||n>128)throw new InvalidDataException("Bone-name size");
        // Each file bone maps to the renderer bone with the same name, and each renderer bone may
        // be used once, so names becomes a one-to-one remap from file order to renderer order.
        string name=Encoding.UTF8.GetString(r.ReadBytes(n)); int idx=System.Array.FindIndex(renderer.bones,b=>b&&b.name==name); if(idx<0||!seen.Add(idx))throw new InvalidDataException("Bone-name mapping");names[i]=idx;}
      var native=new Matrix4x4[bc]; var expected=reference.bindposes;
      // Matrices are read row by row and must be within 0.001 of the native bindpose of the mapped
      // bone; they are stored at the renderer's index, and the one-to-one remap fills all 70
      // slots.
      for(int i=0;i<bc;i++){var m=new Matrix4x4();for(int a=0;a<4;a++)for(int b=0;b<4;b++){m[a,b]=Float(r);if(Mathf.Abs(m[a,b]-expected[names[i]][a,b])>0.001f)throw new InvalidDataException("Native inverse-bind mismatch");}native[names[i]]=m;}
      var verts=new Vector3[vc];var normals=new Vector3[vc];var uvs=new Vector2[vc];var weights=new BoneWeight[vc];
      // Joint indices refer to file bone order and are remapped through names; weights must be
      // non-negative.
      for(int v=0;v<vc;v++){verts[v]=new Vector3(Float(r),Float(r),Float(r));normals[v]=new Vector3(Float(r),Float(r),Float(r));uvs[v]=new Vector2(Float(r),Float(r));var joints=new int[4];for(int j=0;j<4;j++){int joint=r.ReadInt32();if(joint<0||joint>=bc)throw new InvalidDataException("Joint index");joints[j]=names[joint];}var w=new float[4];for(int j=0;j<4;j++){w[j]=Float(r);if(w[j]<0)throw new InvalidDataException("Negative weight");}
        // The four weights must sum to 1 within 0.0001: 0.5, 0.25, 0.25, 0 passes, while 0.5, 0.5,
        // 0.1, 0 fails.
        if(Mathf.Abs(w.Sum()-1f)>0.0001f)throw new InvalidDataException("Weight sum");weights[v]=new BoneWeight{boneIndex0=joints[0],boneIndex1=joints[1],boneIndex2=joints[2],boneIndex3=joints[3],weight0=w[0],weight1=w[1],weight2=w[2],weight3=w[3]};}
      var tris=new int[ic];for(int i=0;i<ic;i++){tris[i]=r.ReadInt32();if(tris[i]<0||tris[i]>=vc)throw new InvalidDataException("Triangle index");}
      // The byte count must match the declared counts exactly; extra bytes reject the mesh.
      if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Trailing mesh bytes");
      // The index format and vertices are set before the triangles because the initializer assigns
      // them in that order. With 70000 vertices, 32-bit indices are needed, since 16-bit indices
      // end at 65535. Tangents are rebuilt from the normals and UVs just read.
      var mesh=new Mesh{indexFormat=vc>65535?IndexFormat.UInt32:IndexFormat.UInt16,vertices=verts,normals=normals,uv=uvs,boneWeights=weights,bindposes=native,triangles=tris};mesh.RecalculateBounds();mesh.RecalculateTangents();return mesh;}}
    /// <summary>
    /// After load and on main menu start, the display copies the body's current list, including any
    /// skins other code has added since the commit.
    /// </summary>
    void SyncDisplay(){if(registered&&bodyController&&displayController)displayController.skins=(SkinDef[])bodyController.skins.Clone();}
    /// <summary>
    /// The static reference is cleared only if it still points to this instance.
    /// </summary>
    void OnDestroy(){RoR2Application.onLoad-=SyncDisplay;MainMenuController.OnMainMenuInitialised-=SyncDisplay;if(instance==this)instance=null;}
}}
