// The host's stand-in False Son, as the shipped data expects it: a body with its model, a display
// prefab with the same model, a native skin reached by address, all registered with the catalogs.
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

public sealed class FalseSonWorld
{
    /// <summary>
    /// Order matters: index 0 is the body renderer, the only one given a mesh replacement and a
    /// material address.
    /// </summary>
    public static readonly string[] RendererNames = { "FalseSon_Body", "FalseSon_Cloth", "L_FalseSon_Weapon" };
    public GameObject Body, Model, Display, DisplayModel;
    public SkinDef NativeSkin;

    /// <summary>Clears the previous world (its plugins are destroyed with it) and builds a new one.</summary>
    public static FalseSonWorld Build()
    {
        Engine.Reset();
        var world = new FalseSonWorld { Body = new GameObject("FalseSonBody"), Display = new GameObject("FalseSonDisplay") };
        var body = world.Body.AddComponent<CharacterBody>();
        world.Body.AddComponent<CharacterMotor>();
        world.Body.AddComponent<EntityStateMachine>();
        // Body and model point at each other: CharacterModel.body at the body, ModelLocator at the
        // model transform.
        world.Model = BuildModel(world.Body.transform);
        world.Model.GetComponent<CharacterModel>().body = body;
        world.Body.AddComponent<ModelLocator>().modelTransform = world.Model.transform;
        // The display prefab gets its own copy of the model, with no ModelSkinController added
        // here.
        world.DisplayModel = BuildModel(world.Display.transform);

        var renderers = RendererNames.Select(n => world.Model.transform.Find(n).GetComponent<SkinnedMeshRenderer>()).ToArray();
        var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
        // The body renderer's default material is null and reached by address; cloth and weapon
        // keep their direct material with an empty address.
        parameters.rendererInfos = renderers.Select((r, i) => new CharacterModel.RendererInfo
            { renderer = r, defaultMaterial = i == 0 ? null : r.sharedMaterial, defaultMaterialAddress = new AssetReferenceT<Material>(i == 0 ? "FalseSon/matFalseSon_Body" : "") }).ToArray();
        // The address is registered below to the body renderer's current mesh, so applying this
        // skin keeps the same mesh.
        parameters.meshReplacements = new[] { new SkinDefParams.MeshReplacement { renderer = renderers[0], meshAddress = new AssetReferenceT<Mesh>("FalseSon/FalseSon_Body_Mesh") } };
        // Each address the skin uses is filled in the Addressables table, so loading it returns
        // the objects built here.
        Addressables.assets["FalseSon/skinFalseSonDefault_params"] = parameters;
        Addressables.assets["FalseSon/matFalseSon_Body"] = renderers[0].sharedMaterial;
        Addressables.assets["FalseSon/FalseSon_Body_Mesh"] = renderers[0].sharedMesh;
        world.NativeSkin = ScriptableObject.CreateInstance<SkinDef>();
        world.NativeSkin.name = "skinFalseSonDefault";
        world.NativeSkin.rootObject = world.Model;
        world.NativeSkin.skinDefParamsAddress = new AssetReferenceT<SkinDefParams>("FalseSon/skinFalseSonDefault_params");
        // The native skin is the only skin, at index 0.
        world.Model.AddComponent<ModelSkinController>().skins = new[] { world.NativeSkin };

        var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
        survivor.bodyPrefab = world.Body;
        survivor.displayPrefab = world.Display;
        // The catalogs hold just this one body and survivor.
        BodyCatalog.bodyPrefabs = new[] { world.Body };
        SurvivorCatalog.survivorDefs = new[] { survivor };
        return world;
    }

    /// <summary>mdlFalseSon: 70 bones bone00..bone69 (bind pose i: identity, m[0,3] = 0.1 i) and three renderers over them.</summary>
    static GameObject BuildModel(Transform parent)
    {
        var model = new GameObject("mdlFalseSon");
        model.transform.parent = parent;
        var characterModel = model.AddComponent<CharacterModel>();
        model.AddComponent<Animator>().SetLayers("Base Layer", "Body", "FullBody, Override", "Looks");
        // Seventy sibling bones named bone00..bone69, directly under the model.
        var bones = Enumerable.Range(0, 70).Select(i => new GameObject("bone" + i.ToString("00")).transform).ToArray();
        foreach (var bone in bones) bone.parent = model.transform;
        var shader = new Shader { name = "hgstandard" };
        characterModel.baseRendererInfos = RendererNames.Select(n =>
        {
            var go = new GameObject(n);
            go.transform.parent = model.transform;
            var mesh = new Mesh { name = n + "_Mesh", vertices = new Vector3[3], triangles = new[] { 0, 1, 2 } };
            // Bind pose i is identity with an x translation of 0.1 i: bone05 gets 0.5.
            mesh.bindposes = Enumerable.Range(0, 70).Select(i => { var m = Matrix4x4.identity; m[0, 3] = 0.1f * i; return m; }).ToArray();
            var renderer = go.AddComponent<SkinnedMeshRenderer>();
            // All three renderers get the same bones, so their bone lists compare equal element by
            // element.
            renderer.bones = bones;
            renderer.rootBone = bones[0];
            renderer.sharedMesh = mesh;
            renderer.sharedMaterial = new Material(shader) { name = "mat" + n };
            return new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial };
        }).ToArray();
        return model;
    }
}
