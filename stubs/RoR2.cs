// Stand-in for the game's own classes: not the game, only the members that the plugins, the example
// and the tests call, doing plain work. SystemInitializerAttribute.Execute is the host's startup.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SystemInitializerAttribute : Attribute
    {
        public readonly Type[] dependencies;
        public SystemInitializerAttribute(params Type[] dependencies) { this.dependencies = dependencies; }

        /// <summary>
        /// Runs every [SystemInitializer] method of the game and of the loaded plugins, a type's
        /// methods only once all of its dependencies (with those injected through R2API) are done,
        /// stepping each returned coroutine to its end, one frame a yield.
        /// </summary>
        public static void Execute()
        {
            var pending = BepInEx.Bootstrap.Chainloader.plugins.Where(p => p).Select(p => p.GetType().Assembly).Append(typeof(SkinCatalog).Assembly).Distinct()
                .SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.GetCustomAttribute<SystemInitializerAttribute>() != null).ToList();
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(m => m.GetCustomAttribute<SystemInitializerAttribute>().dependencies
                    .Concat(R2API.Utils.SystemInitializerInjector.Dependencies(m.DeclaringType))
                    .All(d => d == m.DeclaringType || pending.All(p => p.DeclaringType != d)));
                if (next == null) throw new InvalidOperationException("SystemInitializer dependency cycle");
                pending.Remove(next);
                var steps = new Stack<IEnumerator>();
                if (next.Invoke(null, null) is IEnumerator routine) steps.Push(routine);
                while (steps.Count > 0)
                    if (!steps.Peek().MoveNext()) steps.Pop();
                    else if (steps.Peek().Current is IEnumerator nested) steps.Push(nested);
                    else Engine.Frame(1f / 60f);
            }
        }
    }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public static class BodyCatalog
    {
        public static GameObject[] bodyPrefabs = Array.Empty<GameObject>();
        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(p => p && p.name == bodyName);
    }

    public static class SurvivorCatalog
    {
        public static SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) => survivorDefs.FirstOrDefault(s => s && s.bodyPrefab == body);
    }

    public static class SkinCatalog
    {
        /// <summary>Each body's skins as they stood when the catalog was built.</summary>
        public static Dictionary<string, SkinDef[]> skinsByBody = new Dictionary<string, SkinDef[]>();

        [SystemInitializer(typeof(BodyCatalog))]
        static void Init() => skinsByBody = BodyCatalog.bodyPrefabs.Where(p => p).ToDictionary(p => p.name,
            p => p.GetComponent<ModelLocator>()?.modelTransform?.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>());
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
    }

    public class UnlockableDef : ScriptableObject { }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        // Kinds of replacement that nothing here uses; they are only ever empty.
        public object[] gameObjectActivations = Array.Empty<object>(), lightReplacements = Array.Empty<object>(),
            projectileGhostReplacements = Array.Empty<object>(), minionSkinReplacements = Array.Empty<object>();

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
            public AssetReferenceT<Mesh> meshAddress;
        }
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;
        public UnlockableDef unlockableDef;
        public RuntimeSkin runtimeSkin;

        /// <summary>Materials and meshes by renderer path below the model.</summary>
        public sealed class RuntimeSkin
        {
            public readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
            public readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        }

        /// <summary>Bakes the base skins' runtime skins first, then lays this skin's own params over them.</summary>
        public IEnumerator BakeAsync()
        {
            var baked = new RuntimeSkin();
            foreach (var b in baseSkins ?? Array.Empty<SkinDef>())
            {
                if (b.runtimeSkin == null)
                    for (var inner = b.BakeAsync(); inner.MoveNext();) yield return inner.Current;
                foreach (var kv in b.runtimeSkin.materials) baked.materials[kv.Key] = kv.Value;
                foreach (var kv in b.runtimeSkin.meshes) baked.meshes[kv.Key] = kv.Value;
            }
            var p = skinDefParams;
            if (!p && skinDefParamsAddress != null && skinDefParamsAddress.RuntimeKeyIsValid())
                p = Addressables.LoadAssetAsync<SkinDefParams>(skinDefParamsAddress.RuntimeKey).Result;
            if (p)
            {
                foreach (var info in p.rendererInfos)
                    baked.materials[PathOf(info.renderer)] = info.defaultMaterial ? info.defaultMaterial : Load(info.defaultMaterialAddress);
                foreach (var r in p.meshReplacements)
                    baked.meshes[PathOf(r.renderer)] = r.mesh ? r.mesh : Load(r.meshAddress);
            }
            runtimeSkin = baked;
        }

        static T Load<T>(AssetReferenceT<T> address) where T : UnityEngine.Object =>
            address != null && address.RuntimeKeyIsValid() ? Addressables.LoadAssetAsync<T>(address.RuntimeKey).Result : null;

        string PathOf(Component c)
        {
            var names = new List<string>();
            for (var t = c.transform; t && t != rootObject.transform; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names);
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex;

        /// <summary>Puts the skin's baked materials and meshes on the renderers found by path below this model.</summary>
        public void ApplySkin(int skinIndex)
        {
            var skin = skins[skinIndex];
            if (skin.runtimeSkin == null)
                for (var bake = skin.BakeAsync(); bake.MoveNext();) { }
            foreach (var kv in skin.runtimeSkin.materials)
                if (transform.Find(kv.Key)?.GetComponent<Renderer>() is Renderer r) r.sharedMaterial = kv.Value;
            foreach (var kv in skin.runtimeSkin.meshes)
                if (transform.Find(kv.Key)?.GetComponent<SkinnedMeshRenderer>() is SkinnedMeshRenderer r) r.sharedMesh = kv.Value;
            currentSkinIndex = skinIndex;
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public bool isGrounded;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state;
    }
}

namespace RoR2.UI.MainMenu
{
    public class MainMenuController : UnityEngine.MonoBehaviour
    {
        public static Action OnMainMenuInitialised;
    }
}

namespace EntityStates
{
    public class EntityState { }
    public class GenericCharacterDeath : EntityState { }
}
