/*
 * Adds a playtest "Penguin" skin to the False Son survivor as a BepInEx plugin. A system
 * initializer, which runs after the body and survivor catalogs, drives Register as a coroutine
 * under a 45-second real-time deadline. Register reads a JSON manifest beside the plugin, loads
 * hash-checked motion, mesh, albedo and icon files, and takes the native body mesh, material and
 * companion meshes from the first native skin, loading them as addressables when needed. It
 * prepares both the in-game and lobby display models, registers an advanced skin definition,
 * builds a SkinDef that blanks the cloth and weapon, and appends it to both skin controllers.
 * Afterwards, load and main-menu events re-prepare the display and copy the skin list again,
 * logging any failure without stopping startup.
 */
using BepInEx;
using BepInEx.Logging;
using Eclipse.AdvancedSkins;
using EclipseSkinRuntimeFix;
using RoR2;
using R2API;
using R2API.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace EclipsePlaytestFalseSonE3
{
    [BepInPlugin(Guid, "False Son - Penguin (Playtest)", Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Penguin : BaseUnityPlugin
    {
        /// <summary>
        /// Plugin identity passed to BepInPlugin; SkinId is also the SkinDef name, and it must
        /// match the manifest and motion identities checked in Register.
        /// </summary>
        public const string Guid = "eclipseplaytest.false-son.e3";
        public const string Version = "0.1.2";
        public const string SkinId = "EclipsePlaytestFalseSonE3Penguin";
        /// <summary>
        /// Static handle so the static InitializeSkin can reach the plugin's fields and Logger; it
        /// stays null until Awake runs, and then InitializeSkin does nothing.
        /// </summary>
        static Penguin instance;
        string folder;
        /// <summary>
        /// Absolute Time.realtimeSinceStartup limit, set by InitializeSkin and enforced only while
        /// waiting on addressable loads.
        /// </summary>
        float deadline;
        /// <summary>
        /// Set only at the end of a successful Register; SyncDisplaySkins does nothing until then.
        /// </summary>
        bool registered;
        GameObject modelPrefab;
        GameObject displayModelPrefab;
        Mesh nativeMesh;
        Material nativeMaterial;
        AssetManifest manifest;
        /// <summary>
        /// Handle returned by AdvancedSkinApplications.Register, disposed in OnDestroy.
        /// </summary>
        IDisposable registration;
        /// <summary>
        /// Addressable load handles are kept here so they stay referenced for the plugin's
        /// lifetime.
        /// </summary>
        readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();

        void Awake()
        {
            // Folder is the plugin DLL's directory, and every manifest file name is resolved
            // against it.
            instance = this;
            folder = Path.GetDirectoryName(Info.Location);
            // R2API makes SkinCatalog's initialization depend on this class's SystemInitializer
            // methods, so InitializeSkin can add the skin to the controllers before the catalog is
            // built.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(Penguin));
            // The display skin list is synced again on application load and each time the main
            // menu initialises, because the display prefab can be handled separately from the body
            // model.
            RoR2Application.onLoad += SyncDisplaySkins;
            RoR2.UI.MainMenu.MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }

        /// <summary>
        /// Manifest entry naming a file in the plugin folder and its expected SHA-256, written as
        /// 64 lowercase hex characters.
        /// </summary>
        [Serializable]
        public sealed class AssetFile
        {
            public string file;
            public string sha256;
        }

        /// <summary>
        /// Parsed by JsonUtility from penguin-assets.json; Register requires schema 1, skinId equal
        /// to SkinId, a non-blank revision and exactly 70 nativeBoneNames.
        /// </summary>
        [Serializable]
        public sealed class AssetManifest
        {
            /// <summary>
            /// Identity checks are run by Register against schema, skinId and revision; revision is
            /// also written to the success log line.
            /// </summary>
            public int schema;
            public string skinId;
            public string revision;
            public AssetFile mesh;
            public AssetFile motion;
            public AssetFile albedo;
            public AssetFile attachments;
            public AssetFile icon;
            /// <summary>
            /// Expected bone names of the native FalseSon_Body renderer, in slot order;
            /// PrepareTemplate compares them index by index.
            /// </summary>
            public string[] nativeBoneNames;
        }

        /// <summary>
        /// JSON shape pairing a skin id with item attachment rules.
        /// </summary>
        [Serializable]
        public sealed class AttachmentsFile
        {
            public int schema;
            public string skinId;
            public SkinItemAttachmentRule[] rules;
        }

        /// <summary>
        /// Runs once the body and survivor catalogs are ready; R2API waits for the returned
        /// enumerator before dependent initializers continue.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog), typeof(SurvivorCatalog))]
        static IEnumerator InitializeSkin()
        {
            if (!instance)
                yield break;
            // Gives registration 45 seconds of real time from this point, for example starting at
            // 12.0 s the limit is 57.0 s.
            instance.deadline = Time.realtimeSinceStartup + 45f;
            // Register is stepped by hand rather than yielded directly, so an exception thrown
            // inside it is caught here instead of escaping into startup.
            IEnumerator registration = instance.Register();
            try
            {
                while (true)
                {
                    bool next;
                    try
                    {
                        // Each MoveNext runs Register up to its next yield; any exception,
                        // including a TimeoutException from CheckDeadline, lands in the catch.
                        next = registration.MoveNext();
                    }
                    catch (Exception error)
                    {
                        instance.Logger.LogError("FALSESON_E3_REGISTRATION_FAILED " + error);
                        // Logs and ends quietly, so a failed skin does not stop other
                        // initializers.
                        yield break;
                    }
                    if (!next)
                        break;
                    // Forwards whatever Register yields, which is null while it waits a frame for
                    // an addressable load.
                    yield return registration.Current;
                }
            }
            finally
            {
                (registration as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Called once per waiting frame inside Register; the exception it throws propagates
        /// through MoveNext and ends registration.
        /// </summary>
        void CheckDeadline()
        {
            if (Time.realtimeSinceStartup > deadline)
                throw new TimeoutException("Penguin asset loading timed out; other startup work continues.");
        }

        /// <summary>
        /// Returns the file's bytes only after its name, size and hash all pass, and throws
        /// InvalidDataException otherwise.
        /// </summary>
        byte[] ReadAsset(AssetFile entry)
        {
            // The name must be a bare file name with no directory part and no "..", so the path
            // stays inside the plugin folder; the hash must be exactly 64 characters.
            if (entry == null || string.IsNullOrWhiteSpace(entry.file) || Path.GetFileName(entry.file) != entry.file ||
                entry.file.Contains("..") || entry.sha256 == null || entry.sha256.Length != 64)
                throw new InvalidDataException("Invalid penguin asset manifest entry");
            string path = Path.Combine(folder, entry.file);
            // Rejects files over 64 MiB (67,108,864 bytes) before reading them into memory.
            if (new FileInfo(path).Length > 64 * 1024 * 1024)
                throw new InvalidDataException("Penguin asset too large");
            byte[] bytes = File.ReadAllBytes(path);
            using (SHA256 sha = SHA256.Create())
                if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != entry.sha256)
                    throw new InvalidDataException("Penguin asset hash mismatch: " + entry.file);
            return bytes;
        }

        /// <summary>
        /// Makes sure the model carries an AdvancedSkinModel holding a captured native template,
        /// then calls Prepare on it.
        /// </summary>
        void PrepareTemplate(GameObject model)
        {
            AdvancedSkinModel observedTemplate = model.GetComponent<AdvancedSkinModel>();
            // If a snapshot was already captured, as on later SyncDisplaySkins calls, the skeleton
            // checks are skipped and only Prepare is repeated.
            if (observedTemplate && observedTemplate.HasNativeSnapshot)
            {
                observedTemplate.Prepare();
                return;
            }
            // Single throws unless exactly one renderer is named FalseSon_Body.
            SkinnedMeshRenderer renderer = NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model, true, null).Single(r => r.name == "FalseSon_Body");
            Animator animator = model.GetComponent<Animator>();
            // The renderer must have one bone per manifest name, which is 70 because Register
            // checks that count.
            if (!animator || renderer.bones.Length != manifest.nativeBoneNames.Length)
                throw new InvalidOperationException("Penguin requires the original FalseSon skeleton");
            // Each slot must hold a live transform whose name matches the manifest in the same
            // position; the exception names the first failing index.
            for (int index = 0; index < renderer.bones.Length; index++)
                if (!renderer.bones[index] || renderer.bones[index].name != manifest.nativeBoneNames[index])
                    throw new InvalidOperationException("Native bone slot mismatch " + index);
            AdvancedSkinModel observer = model.GetComponent<AdvancedSkinModel>();
            if (!observer)
                observer = model.AddComponent<AdvancedSkinModel>();
            // Captures the native renderer, animator, mesh and material so the skin can fall back
            // to them; nativeMesh and nativeMaterial must be resolved by Register before this
            // call.
            observer.CaptureNativeTemplate(renderer, animator, nativeMesh, new[] { nativeMaterial });
            observer.Prepare();
        }

        /// <summary>
        /// Coroutine that builds and registers the skin; it yields null only while awaiting
        /// addressables and throws on any validation failure.
        /// </summary>
        IEnumerator Register()
        {
            manifest = JsonUtility.FromJson<AssetManifest>(File.ReadAllText(Path.Combine(folder, "penguin-assets.json")));
            if (manifest == null || manifest.schema != 1 || manifest.skinId != SkinId ||
                string.IsNullOrWhiteSpace(manifest.revision) || manifest.nativeBoneNames == null ||
                manifest.nativeBoneNames.Length != 70)
                throw new InvalidDataException("Invalid penguin asset identity");
            MotionBank motion;
            // Motion is read first because SkinMesh.Read takes the motion bank as input.
            using (MemoryStream stream = new MemoryStream(ReadAsset(manifest.motion), false))
                motion = MotionBank.Read(stream);
            if (motion.SkinId != SkinId)
                throw new InvalidDataException("Motion identity mismatch");
            // Find throws when a clip is missing, so these two calls check that "idle" and "death"
            // exist before anything is built.
            motion.Find("idle");
            motion.Find("death");
            Mesh mesh;
            using (MemoryStream stream = new MemoryStream(ReadAsset(manifest.mesh), false))
                mesh = SkinMesh.Read(stream, motion);
            // The 2×2 size is a placeholder that LoadImage replaces with the image's real size;
            // the albedo gets mipmaps and sRGB sampling, the icon neither.
            Texture2D albedo = new Texture2D(2, 2, TextureFormat.RGBA32, true, false)
            {
                name = "PenguinAlbedo",
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };
            if (!albedo.LoadImage(ReadAsset(manifest.albedo), false))
                throw new InvalidDataException("Invalid penguin albedo");
            Texture2D iconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            if (!iconTexture.LoadImage(ReadAsset(manifest.icon), false))
                throw new InvalidDataException("Invalid penguin icon");
            GameObject body = BodyCatalog.FindBodyPrefab("FalseSonBody");
            if (!body || !body.GetComponent<ModelLocator>())
                throw new InvalidOperationException("FalseSon body unavailable");
            modelPrefab = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            ModelSkinController controller = modelPrefab.GetComponent<ModelSkinController>();
            if (!controller || controller.skins == null || controller.skins.Length == 0)
                throw new InvalidOperationException("Native FalseSon skins unavailable");
            // If a skin with this name is already on the controller, registration stops without
            // setting registered.
            if (controller.skins.Any(s => s && s.name == SkinId))
                yield break;
            // The first native skin is the base skin, and its parameters supply the native
            // renderers, meshes and material.
            SkinDef baseSkin = controller.skins[0];
            SkinDefParams nativeParameters = baseSkin.skinDefParams;
            // The parameters may exist only as an addressable reference; that reference is loaded
            // and awaited under the deadline.
            if (!nativeParameters && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid())
            {
                AsyncOperationHandle<SkinDefParams> loadParameters = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(loadParameters);
                while (!loadParameters.IsDone)
                {
                    CheckDeadline();
                    yield return null;
                }
                nativeParameters = loadParameters.Result;
            }
            if (!nativeParameters)
                throw new InvalidOperationException("Native skin parameters unavailable");
            // Collects the native skinned renderers that these parameters describe; target is the
            // main body renderer the penguin mesh replaces.
            SkinnedMeshRenderer[] nativeRenderers = NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(modelPrefab, true, nativeParameters);
            SkinnedMeshRenderer target = nativeRenderers.Single(r => r.name == "FalseSon_Body");
            SkinDefParams.MeshReplacement sourceMesh = nativeParameters.meshReplacements.FirstOrDefault(r => r.renderer == target);
            // The native body mesh is resolved in order: a direct reference, then its addressable,
            // then the renderer's shared mesh.
            nativeMesh = sourceMesh.mesh;
            if (!nativeMesh && sourceMesh.meshAddress != null && sourceMesh.meshAddress.RuntimeKeyIsValid())
            {
                AsyncOperationHandle<Mesh> loadNativeMesh = Addressables.LoadAssetAsync<Mesh>(sourceMesh.meshAddress.RuntimeKey);
                retainedAssets.Add(loadNativeMesh);
                while (!loadNativeMesh.IsDone)
                {
                    CheckDeadline();
                    yield return null;
                }
                nativeMesh = loadNativeMesh.Result;
            }
            if (!nativeMesh)
                nativeMesh = target.sharedMesh;
            // Requires 70 bind poses so the fallback mesh lines up with the 70 checked bone slots.
            if (!nativeMesh || nativeMesh.bindposes.Length != 70)
                throw new InvalidOperationException("Native fallback mesh invalid");
            // First throws if the native parameters have no renderer info for the body renderer.
            CharacterModel.RendererInfo sourceRenderer = nativeParameters.rendererInfos.First(r => r.renderer == target);
            nativeMaterial = sourceRenderer.defaultMaterial;
            if (!nativeMaterial && sourceRenderer.defaultMaterialAddress != null && sourceRenderer.defaultMaterialAddress.RuntimeKeyIsValid())
            {
                AsyncOperationHandle<Material> loadNativeMaterial = Addressables.LoadAssetAsync<Material>(sourceRenderer.defaultMaterialAddress.RuntimeKey);
                retainedAssets.Add(loadNativeMaterial);
                while (!loadNativeMaterial.IsDone)
                {
                    CheckDeadline();
                    yield return null;
                }
                nativeMaterial = loadNativeMaterial.Result;
            }
            if (!nativeMaterial || !nativeMaterial.shader)
                throw new InvalidOperationException("Native fallback material invalid");
            // Native cloth and weapon meshes are resolved the same way as the body mesh and passed
            // to PenguinCompanions; the skin itself gives both renderers an empty mesh.
            string[] companionNames = { "FalseSon_Cloth", "L_FalseSon_Weapon" };
            Mesh[] companionMeshes = new Mesh[companionNames.Length];
            for (int companion = 0; companion < companionNames.Length; companion++)
            {
                SkinnedMeshRenderer cosmeticRenderer = nativeRenderers.Single(r => r.name == companionNames[companion]);
                SkinDefParams.MeshReplacement source = nativeParameters.meshReplacements.FirstOrDefault(r => r.renderer == cosmeticRenderer);
                Mesh nativeCompanion = source.mesh;
                if (!nativeCompanion && source.meshAddress != null && source.meshAddress.RuntimeKeyIsValid())
                {
                    AsyncOperationHandle<Mesh> loadCompanion = Addressables.LoadAssetAsync<Mesh>(source.meshAddress.RuntimeKey);
                    retainedAssets.Add(loadCompanion);
                    while (!loadCompanion.IsDone)
                    {
                        CheckDeadline();
                        yield return null;
                    }
                    nativeCompanion = loadCompanion.Result;
                }
                if (!nativeCompanion)
                    nativeCompanion = cosmeticRenderer.sharedMesh;
                if (!nativeCompanion)
                    throw new InvalidOperationException("Native companion fallback unavailable: " + companionNames[companion]);
                companionMeshes[companion] = nativeCompanion;
            }
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDefFromBody(body);
            if (!survivor || !survivor.displayPrefab)
                throw new InvalidOperationException("FalseSon display unavailable");
            CharacterModel display = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
            if (!display)
                throw new InvalidOperationException("FalseSon display model unavailable");
            displayModelPrefab = display.gameObject;

            PrepareTemplate(modelPrefab);
            PrepareTemplate(displayModelPrefab);
            // The display controller receives its own copy of the skin list at the end of
            // Register.
            ModelSkinController displayController = display.GetComponent<ModelSkinController>() ?? display.gameObject.AddComponent<ModelSkinController>();
            // Starts from a copy of the native material so the shader stays the same, then swaps
            // in the albedo and switches off normal strength, emission, flowmap, forced specular
            // and limb removal.
            Material material = new Material(nativeMaterial) { name = "matEclipseFalseSonE3Penguin" };
            material.SetTexture("_MainTex", albedo);
            material.SetColor("_Color", Color.white);
            material.SetFloat("_NormalStrength", 0f);
            material.SetFloat("_Smoothness", 0.16f);
            material.SetFloat("_SpecularStrength", 0.15f);
            material.SetFloat("_SpecularExponent", 8f);
            material.SetFloat("_EmPower", 0f);
            material.SetTexture("_EmTex", Texture2D.blackTexture);
            material.DisableKeyword("FLOWMAP");
            material.SetFloat("_FlowmapOn", 0f);
            material.SetFloat("_FlowEmissionStrength", 0f);
            material.DisableKeyword("FORCE_SPEC");
            material.SetFloat("_ForceSpecOn", 0f);
            material.DisableKeyword("LIMBREMOVAL");
            material.SetFloat("_LimbRemovalOn", 0f);
            // Runtime definition for the custom mesh and motion bank; the factories build the
            // motion source from the animator and the gait timing from the renderer.
            AdvancedSkinDefinition advanced = new AdvancedSkinDefinition
            {
                Mesh = mesh,
                Motion = motion,
                FallbackClip = "idle",
                AirTransitionSeconds = .12f,
                CreateMotionSource = (animator, bank) => new PenguinStateObserver(animator, bank),
                CreateMotionTiming = (renderer, bank) => new PenguinGaitTiming(renderer)
            };
            // Maps each motion role name to native animator layer names, listed in order of
            // preference; Add throws on a duplicate key.
            advanced.NativeLayerPreference.Add("locomotion", new[] { "Body", "Base Layer", "Idle, Additive" });
            advanced.NativeLayerPreference.Add("primary", new[] { "FullBody, Override", "Gesture, Override", "Gesture, Additive" });
            advanced.NativeLayerPreference.Add("slam", new[] { "FullBody, Override", "Gesture, Override", "Gesture, Additive", "Body" });
            advanced.NativeLayerPreference.Add("secondary", new[] { "Gesture, RightArm, Override", "Gesture, Override", "Gesture, Additive" });
            advanced.NativeLayerPreference.Add("special", new[] { "FullBody, Override", "Gesture, Override", "Gesture, Head, Override", "Gesture, RightArm, Override", "Gesture, Head, Additive", "Gesture, Additive" });
            advanced.NativeLayerPreference.Add("alternate_special", new[] { "FullBody, Override", "Gesture, Override", "Gesture, RightArm, Override" });
            advanced.NativeLayerPreference.Add("utility", new[] { "Gesture, FullBody, No Arms, Override", "FullBody, Override" });
            advanced.NativeLayerPreference.Add("landing", new[] { "Impact", "ImpactRestricted" });
            advanced.NativeLayerPreference.Add("lobby", new[] { "Base Layer" });
            advanced.NativeLayerPreference.Add("lobby_look", new[] { "Looks", "VFX Sync Layer" });
            AdvancedSkinRegistry.Register(advanced);

            // A mesh with no vertices or triangles; used for the cloth and weapon renderers, so
            // they draw nothing.
            Mesh emptyMesh = new Mesh { name = "EclipseFalseSonE3EmptyNativeClothAndClub" };
            emptyMesh.vertices = Array.Empty<Vector3>();
            emptyMesh.triangles = Array.Empty<int>();
            foreach (GameObject instanceModel in new[] { modelPrefab, displayModelPrefab })
                (instanceModel.GetComponent<PenguinCompanions>() ?? instanceModel.AddComponent<PenguinCompanions>())
                    .Configure(nativeMesh, emptyMesh, companionNames, companionMeshes);
            // The new material goes on the renderer info built into the new parameters, paired
            // with an empty material address.
            sourceRenderer.defaultMaterial = material;
            sourceRenderer.defaultMaterialAddress = new AssetReferenceT<Material>("");

            SkinDefParams parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.rendererInfos = new[] { sourceRenderer };
            parameters.meshReplacements = new[]
            {
                new SkinDefParams.MeshReplacement { renderer = target, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>("") },
                new SkinDefParams.MeshReplacement { renderer = nativeRenderers.Single(r => r.name == "FalseSon_Cloth"), mesh = emptyMesh, meshAddress = new AssetReferenceT<Mesh>("") },
                new SkinDefParams.MeshReplacement { renderer = nativeRenderers.Single(r => r.name == "L_FalseSon_Weapon"), mesh = emptyMesh, meshAddress = new AssetReferenceT<Mesh>("") }
            };
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = SkinId;
            skin.nameToken = "ECLIPSE_PLAYTEST_FALSESON_E3_PENGUIN";
            LanguageAPI.Add(skin.nameToken, "Penguin (Playtest)");
            skin.unlockableDef = null;
            skin.rootObject = modelPrefab;
            // Sets the native default skin as the base under this skin.
            skin.baseSkins = new[] { baseSkin };
            skin.skinDefParams = parameters;
            // The sprite covers the whole icon texture and is pivoted at its center.
            skin.icon = Sprite.Create(iconTexture, new Rect(0, 0, iconTexture.width, iconTexture.height), new Vector2(.5f, .5f));

            registration = AdvancedSkinApplications.Register(skin, mesh);
            // Builds a new array with the skin appended at the end, and the display gets a clone
            // so the two controllers do not share one array.
            SkinDef[] skins = controller.skins.Concat(new[] { skin }).ToArray();
            controller.skins = skins;
            displayController.skins = (SkinDef[])skins.Clone();
            // Lets SyncDisplaySkins act from now on.
            registered = true;
            Logger.LogInfo("FALSESON_E3_REGISTERED revision=" + manifest.revision + " customBones=" + motion.Bones.Length + " unlocked=true audio=not_integrated items=native_fallback");
        }

        /// <summary>
        /// Event handler that re-prepares the display template and copies the body controller's
        /// skin list to the display controller; errors are logged, not rethrown.
        /// </summary>
        void SyncDisplaySkins()
        {
            if (!registered)
                return;
            try
            {
                if (!displayModelPrefab)
                    throw new InvalidOperationException("Prepared penguin display was destroyed");
                PrepareTemplate(displayModelPrefab);
                ModelSkinController controller = displayModelPrefab.GetComponent<ModelSkinController>();
                if (!controller)
                    throw new InvalidOperationException("Prepared penguin display controller was removed");
                // Copies a clone of the skin list, so display and model controllers keep separate
                // arrays.
                controller.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
            }
            catch (Exception error)
            {
                Logger.LogError("FALSESON_E3_DISPLAY_FAILED " + error);
            }
        }

        /// <summary>
        /// Unsubscribes both events and disposes the skin registration; instance is cleared only if
        /// it still points to this plugin.
        /// </summary>
        void OnDestroy()
        {
            RoR2Application.onLoad -= SyncDisplaySkins;
            RoR2.UI.MainMenu.MainMenuController.OnMainMenuInitialised -= SyncDisplaySkins;
            registration?.Dispose();
            if (instance == this)
                instance = null;
        }
    }
}
