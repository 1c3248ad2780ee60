/*
 * Puts a model's skinned renderer onto its own bone hierarchy while the worn skin's registered
 * mesh is on it, and poses those bones each frame from a motion bank. CaptureNativeTemplate must
 * run first: it records the renderer, animator, mesh, materials, bones and root bone that Prepare
 * and Stop put back. Each LateUpdate looks the worn skin up in AdvancedSkinApplications and the
 * mesh in AdvancedSkinRegistry; a change of definition stops the old one and enters the new.
 * Animate reads the animator's layer states into candidates, lets the optional source add to them
 * and the optional timing retime them, then lays the chosen layers over a looping fallback clip
 * and crossfades when grounding changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    /// <summary>
    /// Keeps a model's native renderer state and, while the worn skin puts a registered advanced
    /// mesh on the renderer, moves that mesh's own bones each frame from its motion bank.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed class AdvancedSkinModel : MonoBehaviour
    {
        SkinnedMeshRenderer targetRenderer;
        Animator animator;
        Mesh nativeMesh;
        Material[] nativeMaterials;
        /// <summary>
        /// The renderer's bone array at capture time; Stop puts it back, and HasNativeSnapshot is
        /// true once it is set.
        /// </summary>
        Transform[] nativeBones;
        Transform nativeRootBone;
        AdvancedSkinDefinition running;
        /// <summary>
        /// Created on the first Enter and reused by later ones: one transform per bank bone, built
        /// from the bank of the first definition entered.
        /// </summary>
        Transform[] customBones;
        ISkinMotionSource source;
        ISkinMotionTiming timing;
        /// <summary>
        /// Null right after Enter, so the first frame with a motor only records grounding and
        /// starts no fade.
        /// </summary>
        bool? grounded;
        /// <summary>
        /// Negative infinity makes the fade fraction infinite, so no fade runs until a grounding
        /// change is seen.
        /// </summary>
        float fadeStart = float.NegativeInfinity;
        Vector3[] fadePositions;
        Quaternion[] fadeRotations;

        public bool HasNativeSnapshot => nativeBones != null;
        public CharacterBody AssociatedBody { get; private set; }
        /// <summary>The layers that posed the bones this frame, in the order they were laid on.</summary>
        public MotionLayer[] Composed { get; private set; } = Array.Empty<MotionLayer>();

        /// <summary>
        /// Keeps its own copies of the material and bone arrays, so later writes to the renderer do
        /// not change the snapshot.
        /// </summary>
        public void CaptureNativeTemplate(SkinnedMeshRenderer renderer, Animator animator, Mesh nativeMesh, Material[] materials)
        {
            targetRenderer = renderer;
            this.animator = animator;
            this.nativeMesh = nativeMesh;
            nativeMaterials = (Material[])materials.Clone();
            nativeBones = (Transform[])renderer.bones.Clone();
            nativeRootBone = renderer.rootBone;
        }

        /// <summary>Ends any running motion and puts the native bones, mesh and materials back.</summary>
        public void Prepare()
        {
            // Unity objects test false once destroyed, so a capture whose renderer or animator was
            // destroyed throws here.
            if (!targetRenderer || !animator)
                throw new InvalidOperationException("Native template renderer or animator is gone");
            Stop();
            targetRenderer.sharedMesh = nativeMesh;
            targetRenderer.sharedMaterials = (Material[])nativeMaterials.Clone();
        }

        void LateUpdate()
        {
            CharacterModel model = GetComponent<CharacterModel>();
            if (model && model.body)
                AssociatedBody = model.body;
            if (!targetRenderer || !animator)
                return;
            ModelSkinController controller = GetComponent<ModelSkinController>();
            // A skin index outside the skins array counts as no worn skin, which ends any running
            // definition below.
            SkinDef worn = controller && controller.currentSkinIndex >= 0 && controller.currentSkinIndex < controller.skins.Length
                ? controller.skins[controller.currentSkinIndex] : null;
            Mesh mesh = AdvancedSkinApplications.Find(worn);
            // The worn skin must register a mesh and the renderer must still show that mesh; if
            // anything else replaced it, the definition is null and the native bones come back.
            AdvancedSkinDefinition definition = mesh && targetRenderer.sharedMesh == mesh ? AdvancedSkinRegistry.Find(mesh) : null;
            // Reference comparison: the same definition on consecutive frames keeps its source,
            // timing and fade state, while any change, including to null, runs Stop first.
            if (definition != running)
            {
                Stop();
                if (definition != null)
                    Enter(definition);
            }
            if (running != null)
                Animate();
        }

        void Enter(AdvancedSkinDefinition definition)
        {
            running = definition;
            MotionBone[] bones = definition.Motion.Bones;
            if (customBones == null)
            {
                customBones = new Transform[bones.Length];
                for (int bone = 0; bone < bones.Length; bone++)
                {
                    customBones[bone] = new GameObject(bones[bone].Name).transform;
                    // MotionBank.Read only accepts a parent index below the bone's own, so
                    // customBones[Parent] already exists here; roots hang under the model
                    // transform.
                    customBones[bone].parent = bones[bone].Parent < 0 ? transform : customBones[bones[bone].Parent];
                    customBones[bone].localPosition = bones[bone].RestPosition;
                    customBones[bone].localRotation = bones[bone].RestRotation;
                }
            }
            targetRenderer.bones = customBones;
            targetRenderer.rootBone = customBones[0];
            // Either factory may be null, which leaves that stage out of Animate.
            source = definition.CreateMotionSource?.Invoke(animator, definition.Motion);
            timing = definition.CreateMotionTiming?.Invoke(targetRenderer, definition.Motion);
            grounded = null;
            fadeStart = float.NegativeInfinity;
        }

        void Stop()
        {
            // Native bones go back before source and timing are disposed, so they live only while
            // their definition runs.
            targetRenderer.bones = nativeBones;
            targetRenderer.rootBone = nativeRootBone;
            (source as IDisposable)?.Dispose();
            (timing as IDisposable)?.Dispose();
            source = null;
            timing = null;
            running = null;
            Composed = Array.Empty<MotionLayer>();
        }

        void Animate()
        {
            MotionBank bank = running.Motion;
            List<NativeMotionCandidate> candidates = new List<NativeMotionCandidate>();
            HashSet<string> replaced = new HashSet<string>();
            foreach (KeyValuePair<string, string[]> preference in running.NativeLayerPreference)
            {
                MotionClip[] clips = bank.Clips.Where(c => c.Group == preference.Key).ToArray();
                for (int place = 0; place < preference.Value.Length; place++)
                {
                    int layer = animator.GetLayerIndex(preference.Value[place]);
                    if (layer < 0 || animator.GetLayerWeight(layer) <= 0f)
                        continue;
                    AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(layer);
                    // NativeStates holds Animator.StringToHash values, so they compare directly
                    // with shortNameHash; the first matching clip in bank order wins.
                    MotionClip clip = clips.FirstOrDefault(c => c.NativeStates.Contains(state.shortNameHash));
                    if (clip == null)
                        continue;
                    WeightedMotion sample = new WeightedMotion { Clip = clip, Time = state.normalizedTime, Weight = animator.GetLayerWeight(layer) };
                    // SourceRank counts down from the list length: with two layers listed, the
                    // first gets 2 and the second 1, so the preferred layer wins its group when
                    // both are active.
                    candidates.Add(new NativeMotionCandidate
                    {
                        SourceLayer = layer,
                        SourceRank = preference.Value.Length - place,
                        Motion = new MotionLayer { Group = preference.Key, Priority = 0, Blend = MotionBlend.Weighted, Samples = new[] { sample } }
                    });
                    replaced.Add(preference.Key);
                }
            }
            source?.Observe(candidates, replaced);
            // Per group the highest SourceRank is kept, ties going to the earliest in list order
            // since the sort is stable; winners are laid on by ascending Priority, then animator
            // layer index.
            MotionLayer[] composed = Composed = candidates.GroupBy(c => c.Motion.Group)
                .Select(g => g.OrderByDescending(c => c.SourceRank).First())
                .OrderBy(c => c.Motion.Priority).ThenBy(c => c.SourceLayer)
                .Select(c => c.Motion).ToArray();
            // Retiming comes after the choice and before sampling, so the times it sets are the
            // ones posed.
            timing?.Retime(composed, candidates);

            int count = bank.Bones.Length;
            Vector3[] positions = new Vector3[count], mixPositions = new Vector3[count], samplePositions = new Vector3[count];
            Quaternion[] rotations = new Quaternion[count], mixRotations = new Quaternion[count], sampleRotations = new Quaternion[count];
            MotionClip fallback = bank.Find(running.FallbackClip);
            // The fallback loops on game time whatever the animator does: a 2 s clip at Time.time
            // 5 gives 2.5 cycles, sampled at 0.5.
            double cycles = Time.time / fallback.Duration;
            fallback.Sample(cycles - Math.Floor(cycles), positions, rotations);
            foreach (MotionLayer layer in composed)
            {
                float total = 0f;
                // Samples are averaged incrementally: with weights 0.6 and 0.2 the first sets the
                // mix outright (share 1), the second moves it 0.2/0.8 = 0.25 of the way, giving
                // the normalized 0.75 and 0.25.
                foreach (WeightedMotion sample in layer.Samples.Where(s => s.Weight > 0f))
                {
                    sample.Clip.Sample(sample.Time, samplePositions, sampleRotations);
                    total += sample.Weight;
                    Blend(mixPositions, mixRotations, samplePositions, sampleRotations, sample.Weight / total);
                }
                // A Weighted layer then moves the pose by its total, 0.8 here, capped at 1; a
                // layer whose weights are all zero leaves the pose alone.
                if (total > 0f)
                    Blend(positions, rotations, mixPositions, mixRotations, layer.Blend == MotionBlend.SetAbsolute ? 1f : Math.Min(1f, total));
            }

            CharacterMotor motor = AssociatedBody ? AssociatedBody.characterMotor : null;
            if (motor)
            {
                if (grounded.HasValue && grounded.Value != motor.isGrounded)
                {
                    fadeStart = Time.time;
                    fadePositions = customBones.Select(b => b.localPosition).ToArray();
                    fadeRotations = customBones.Select(b => b.localRotation).ToArray();
                }
                grounded = motor.isGrounded;
            }
            // With AirTransitionSeconds 0.2, 0.05 s after landing gives fade 0.25, a quarter of
            // the way from the snapshot to the new pose.
            float fade = running.AirTransitionSeconds > 0f ? (Time.time - fadeStart) / running.AirTransitionSeconds : 1f;
            if (fade < 1f)
            {
                // Cloned because Blend writes into its first arrays and every frame of the fade
                // must start from the same snapshot.
                Vector3[] fromPositions = (Vector3[])fadePositions.Clone();
                Quaternion[] fromRotations = (Quaternion[])fadeRotations.Clone();
                Blend(fromPositions, fromRotations, positions, rotations, fade);
                positions = fromPositions;
                rotations = fromRotations;
            }
            for (int bone = 0; bone < count; bone++)
            {
                customBones[bone].localPosition = positions[bone];
                customBones[bone].localRotation = rotations[bone];
            }
        }

        /// <summary>Moves the pose toward the target by the given share.</summary>
        static void Blend(Vector3[] positions, Quaternion[] rotations, Vector3[] targetPositions, Quaternion[] targetRotations, float share)
        {
            // Loops over the first arrays' length; every caller here passes arrays of the bank's
            // bone count.
            for (int bone = 0; bone < positions.Length; bone++)
            {
                positions[bone] = Vector3.Lerp(positions[bone], targetPositions[bone], share);
                rotations[bone] = Quaternion.Slerp(rotations[bone], targetRotations[bone], share);
            }
        }
    }
}
