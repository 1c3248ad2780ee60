using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    /// <summary>How a mesh with its own skeleton is moved while it is worn.</summary>
    public sealed class AdvancedSkinDefinition
    {
        public Mesh Mesh { get; set; }
        public MotionBank Motion { get; set; }
        public string FallbackClip { get; set; }
        /// <summary>The crossfade when the body lands or leaves the ground.</summary>
        public float AirTransitionSeconds { get; set; }
        public Func<Animator, MotionBank, ISkinMotionSource> CreateMotionSource { get; set; }
        public Func<SkinnedMeshRenderer, MotionBank, ISkinMotionTiming> CreateMotionTiming { get; set; }
        /// <summary>Per motion group, the native animator layers that may drive it, the preferred first.</summary>
        public Dictionary<string, string[]> NativeLayerPreference { get; } = new Dictionary<string, string[]>();
    }

    /// <summary>Definitions by the mesh they move.</summary>
    public static class AdvancedSkinRegistry
    {
        static readonly Dictionary<Mesh, AdvancedSkinDefinition> definitions = new Dictionary<Mesh, AdvancedSkinDefinition>();

        public static void Register(AdvancedSkinDefinition definition) => definitions[definition.Mesh] = definition;

        internal static AdvancedSkinDefinition Find(Mesh mesh) => mesh != null && definitions.TryGetValue(mesh, out var found) ? found : null;
    }

    /// <summary>Which skin puts which advanced mesh on, until the registration is disposed.</summary>
    public static class AdvancedSkinApplications
    {
        static readonly Dictionary<SkinDef, Mesh> meshes = new Dictionary<SkinDef, Mesh>();

        public static IDisposable Register(SkinDef skin, Mesh mesh)
        {
            meshes[skin] = mesh;
            return new Registration(skin, mesh);
        }

        internal static Mesh Find(SkinDef skin) => skin != null && meshes.TryGetValue(skin, out var found) ? found : null;

        sealed class Registration : IDisposable
        {
            readonly SkinDef skin;
            readonly Mesh mesh;
            public Registration(SkinDef skin, Mesh mesh) { this.skin = skin; this.mesh = mesh; }

            public void Dispose()
            {
                if (Find(skin) == mesh)
                    meshes.Remove(skin);
            }
        }
    }
}
