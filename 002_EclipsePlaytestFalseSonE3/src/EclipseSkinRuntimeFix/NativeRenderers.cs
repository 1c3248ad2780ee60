/*
 * Gathers renderers of type T under a model object and hands Select, for each one, its name,
 * whether the skin references it, whether the CharacterModel's base renderer infos include it, its
 * path from the owner, and whether that path is in a fixed set of native mesh paths. The skin set
 * comes from explicit parameters, or else the controller's first skin. Paths are built by walking
 * transform parents up to the owner, and matching drops a trailing "(Clone)" from the first
 * segment so instantiated models still match.
 */
using BepInEx;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EclipseSkinRuntimeFix
{
    // Collects a model's renderers and classifies them against the skin, the base model and known native meshes
    internal static partial class NativeRenderers
    {
        /// <summary>
        /// Ordinal, case-sensitive set of "root/child/..." paths, where the root is the model
        /// object's name without "(Clone)", in the form IsKnownNativePath rebuilds.
        /// </summary>
        private static readonly HashSet<string> NativePaths = new HashSet<string>(StringComparer.Ordinal)
        {
            // Loader
            "mdlLoader/PilotFemaleMesh","mdlLoader/LoaderMechMesh","mdlLoader/PilotFemaleFoldedOverJumpsuit",

            // False Son
            "mdlFalseSon/FalseSon_Body","mdlFalseSon/FalseSon_Cloth","mdlFalseSon/L_FalseSon_Weapon",

            // Seeker
            "mdlSeeker/meshSeekerBody","mdlSeeker/meshSeekerCloth","mdlSeeker/meshSeekerGlass",

            // Chef
            "mdlChef/meshChef","mdlChef/meshChefPizzaCutter","mdlChef/meshlChefCleaver","mdlChef/meshChefOven","mdlChef/meshChefIceBox",

            // Acrid (Croco)
            "mdlCroco/CrocoMesh","mdlCroco/CrocoSpineMesh",

            // Huntress
            "mdlHuntress/HuntressMesh","mdlHuntress/BowMesh","mdlHuntress/HuntressScarfMesh",
            "mdlHuntress (1)/HuntressMesh","mdlHuntress (1)/BowMesh","mdlHuntress (1)/HuntressScarfMesh",

            // Mercenary
            "mdlMerc/MercMesh","mdlMerc/MercSwordMesh",

            // Treebot
            "mdlTreebot/TreebotBotMesh","mdlTreebot/TreebotRootMesh","mdlTreebot/TreebotLeafletMesh","mdlTreebot/TreebotFlowerMesh",

            // Void Fiend
            "mdlVoidSurvivor/mdlVoidSurvivorBody","mdlVoidSurvivor/mdlVoidSurvivorHead","mdlVoidSurvivor/mdlVoidSurvivorMetal","mdlVoidSurvivor/metalcollar.001",

            // Bandit 2
            "mdlBandit2/BanditArmature/ROOT/base/MainWeapon/BanditShotgunMesh","mdlBandit2/BanditArmature/SideWeapon/SideWeaponSpinner/BanditPistolMesh","mdlBandit2/Bandit2AccessoriesMesh"
        };
        /// <summary>
        /// Forwards to the GameObject overload.
        /// </summary>
        public static T[] GetSkinRenderers<T>(this Component owner, bool inactive = false, SkinDefParams parameters = null) where T : Renderer
            => GetSkinRenderers<T>(owner.gameObject, inactive, parameters);

        public static T[] GetSkinRenderers<T>(this GameObject owner, bool inactive = false, SkinDefParams parameters = null) where T : Renderer
        {
            var all = owner.GetComponentsInChildren<T>(inactive);
            // The CharacterModel may sit on the owner itself or on one of its parents.
            var model = owner.GetComponent<CharacterModel>() ?? owner.GetComponentInParent<CharacterModel>();
            var skinCtrl = owner.GetComponent<ModelSkinController>()
                        ?? (model ? model.GetComponent<ModelSkinController>() : null);

            // Build the skin renderer set
            var skinRefs = new HashSet<Renderer>();
            var skinParams = parameters;
            // Explicit parameters take priority; the fallback guards against a null array, an
            // empty array and a null first skin.
            if (!skinParams && skinCtrl && skinCtrl.skins != null && skinCtrl.skins.Length > 0 && skinCtrl.skins[0])
                skinParams = skinCtrl.skins[0].skinDefParams;
            if (skinParams)
            {
                // Renderers from both renderer infos and mesh replacements count as skin
                // renderers; null entries are skipped and the set drops duplicates.
                if (skinParams.rendererInfos != null)
                    foreach (var info in skinParams.rendererInfos) if (info.renderer) skinRefs.Add(info.renderer);
                if (skinParams.meshReplacements != null)
                    foreach (var mr in skinParams.meshReplacements) if (mr.renderer) skinRefs.Add(mr.renderer);
            }

            // Model renderer set
            var modelRefs = new HashSet<Renderer>();
            if (model && model.baseRendererInfos != null)
                foreach (var info in model.baseRendererInfos) if (info.renderer) modelRefs.Add(info.renderer);

            // The path is recomputed by each lambda that needs it, so it is built twice per
            // renderer.
            return Select<T>(all,
                x => x.name,
                x => skinRefs.Contains(x),
                x => modelRefs.Contains(x),
                x => Path(x.transform, owner.transform),
                x => IsKnownNativePath(Path(x.transform, owner.transform)));
        }
        internal static bool IsKnownNativePath(string path)
        {
            // Skip the leading root segment, strip '(Clone)', re-prepend.
            if (path == null) return false;
            // Example: "mdlMerc(Clone)/MercMesh" gives root "mdlMerc", rebuilt as
            // "mdlMerc/MercMesh", which is in the set. A path with no slash, such as the owner's
            // own renderer, is never native.
            int slash = path.IndexOf('/');
            if (slash < 0) return false;
            string root = path.Substring(0, slash);
            if (root.EndsWith("(Clone)", StringComparison.Ordinal))
                root = root.Substring(0, root.Length - "(Clone)".Length);
            return NativePaths.Contains(root + path.Substring(slash));
        }
        private static string Path(Transform t, Transform root)
        {
            var parts = new List<string>();
            // Stops once the root has been added; if t is not under root, the walk runs to the top
            // of the hierarchy instead.
            for (var cur = t; cur; cur = cur.parent)
            {
                parts.Add(cur.name);
                if (cur == root) break;
            }
            // Names were collected leaf-first, so reversing puts the root segment first.
            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}
