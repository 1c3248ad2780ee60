/*
 * Collects the renderers under a model object and gathers the signals used to choose among them:
 * whether the skin parameters reference each renderer, whether the character model lists it as a
 * base renderer, and its path from the owner. The skin parameters are the ones passed in or,
 * failing that, the controller's first skin. Select, defined in another part of this class,
 * receives these signals as per-renderer keys. Native status means the renderer's path, with any
 * "(Clone)" suffix removed from the root, appears in a fixed table.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Valnetix.FalseSonNativeSkins
{
    internal static partial class NativeRenderers
    {
        /// <summary>
        /// Forwards to the GameObject overload with the same arguments, so a component and its
        /// GameObject give the same result.
        /// </summary>
        public static T[] GetSkinRenderers<T>(this Component owner, bool inactive = false, SkinDefParams parameters = null) where T : Renderer
            => owner.gameObject.GetSkinRenderers<T>(inactive, parameters);

        public static T[] GetSkinRenderers<T>(
            this GameObject owner, bool inactive = false, SkinDefParams parameters = null) where T : Renderer
        {
            // With inactive true, disabled children are included; the owner's own renderers count
            // too.
            T[] renderers = owner.GetComponentsInChildren<T>(inactive);
            // A model on the owner takes precedence; otherwise the nearest ancestor carrying one
            // is used.
            CharacterModel model = owner.GetComponent<CharacterModel>() ?? owner.GetComponentInParent<CharacterModel>();
            // The controller is looked for on the owner, then on the model's object; with no model
            // and none on the owner it stays null.
            ModelSkinController controller = owner.GetComponent<ModelSkinController>()
                ?? (model ? model.GetComponent<ModelSkinController>() : null);

            var skinRefs = new HashSet<Renderer>();
            SkinDefParams selected = parameters;
            // Explicit parameters win; without them the first skin's parameters are used, and with
            // no usable skin skinRefs stays empty.
            if (!selected && controller && controller.skins != null && controller.skins.Length > 0
                && controller.skins[0])
                selected = controller.skins[0].skinDefParams;
            if (selected)
            {
                // A renderer named by both renderer infos and mesh replacements is stored once;
                // null renderers are skipped.
                if (selected.rendererInfos != null)
                    foreach (var info in selected.rendererInfos)
                        if (info.renderer)
                            skinRefs.Add(info.renderer);
                if (selected.meshReplacements != null)
                    foreach (var replacement in selected.meshReplacements)
                        if (replacement.renderer)
                            skinRefs.Add(replacement.renderer);
            }
            var modelRefs = new HashSet<Renderer>();
            // This set is filled independently of the skin, from the model's own base renderer
            // list.
            if (model && model.baseRendererInfos != null)
                foreach (var info in model.baseRendererInfos)
                    if (info.renderer)
                        modelRefs.Add(info.renderer);

            // The five keys are name, skin membership, model membership, path from owner and
            // whether that path is known native.
            return Select(
                renderers,
                x => x.name,
                x => skinRefs.Contains(x),
                x => modelRefs.Contains(x),
                x => Path(x.transform, owner.transform),
                x => IsKnownNativePath(Path(x.transform, owner.transform)));
        }

        /// <summary>
        /// Example: "mdlFalseSon(Clone)/FalseSon_Body" becomes "mdlFalseSon/FalseSon_Body" and
        /// matches; a path without a slash, such as the owner alone, returns false.
        /// </summary>
        internal static bool IsKnownNativePath(string path)
        {
            if (path == null)
                return false;
            int slash = path.IndexOf('/');
            if (slash < 0)
                return false;
            string root = path.Substring(0, slash);
            if (root.EndsWith("(Clone)", StringComparison.Ordinal))
                root = root.Substring(0, root.Length - "(Clone)".Length);
            return NativePaths.Contains(root + path.Substring(slash));
        }

        /// <summary>
        /// Walks from t upward and stops after adding root, so the result begins with the root's
        /// name; if root is not an ancestor, the walk reaches the scene top.
        /// </summary>
        private static string Path(Transform t, Transform root)
        {
            var names = new List<string>();
            for (Transform current = t; current; current = current.parent)
            {
                names.Add(current.name);
                if (current == root)
                    break;
            }
            names.Reverse();
            return string.Join("/", names);
        }

        /// <summary>
        /// Entries are matched ordinally and case-sensitively as root name plus relative path; only
        /// the first segment is normalized.
        /// </summary>
        private static readonly HashSet<string> NativePaths = new HashSet<string>(StringComparer.Ordinal)
        {
            "mdlLoader/PilotFemaleMesh",
            "mdlLoader/LoaderMechMesh",
            "mdlLoader/PilotFemaleFoldedOverJumpsuit",

            "mdlFalseSon/FalseSon_Body",
            "mdlFalseSon/FalseSon_Cloth",
            "mdlFalseSon/L_FalseSon_Weapon",

            "mdlSeeker/meshSeekerBody",
            "mdlSeeker/meshSeekerCloth",
            "mdlSeeker/meshSeekerGlass",

            "mdlChef/meshChef",
            "mdlChef/meshChefPizzaCutter",
            "mdlChef/meshlChefCleaver",
            "mdlChef/meshChefOven",
            "mdlChef/meshChefIceBox",

            "mdlCroco/CrocoMesh",
            "mdlCroco/CrocoSpineMesh",

            "mdlHuntress/HuntressMesh",
            "mdlHuntress/BowMesh",
            "mdlHuntress/HuntressScarfMesh",
            "mdlHuntress (1)/HuntressMesh",
            "mdlHuntress (1)/BowMesh",
            "mdlHuntress (1)/HuntressScarfMesh",

            "mdlMerc/MercMesh",
            "mdlMerc/MercSwordMesh",

            "mdlTreebot/TreebotBotMesh",
            "mdlTreebot/TreebotRootMesh",
            "mdlTreebot/TreebotLeafletMesh",
            "mdlTreebot/TreebotFlowerMesh",

            "mdlVoidSurvivor/mdlVoidSurvivorBody",
            "mdlVoidSurvivor/mdlVoidSurvivorHead",
            "mdlVoidSurvivor/mdlVoidSurvivorMetal",
            "mdlVoidSurvivor/metalcollar.001",

            "mdlBandit2/BanditArmature/ROOT/base/MainWeapon/BanditShotgunMesh",
            "mdlBandit2/BanditArmature/SideWeapon/SideWeaponSpinner/BanditPistolMesh",
            "mdlBandit2/Bandit2AccessoriesMesh"
        };
    }
}
