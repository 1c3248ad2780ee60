/*
 * Reads two binary formats: a motion bank, with a skeleton of named bones and clips of per-frame
 * bone poses, and a skinned mesh whose bones must match that bank one to one. Both readers check
 * each count, index, name and float as they go and throw InvalidDataException on the first
 * violation, including bytes left after the last expected one. SkinMesh.Read takes a bank already
 * read, remaps the file's bone order onto the bank's, and builds a Unity Mesh whose bone indices
 * and bind poses follow the bank's order, so the transforms built from Bones can skin it.
 * MotionClip.Sample turns a normalized time into one pose per bone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Eclipse.AdvancedSkins
{
    /// <summary>
    /// Parent is -1 for a root or the index of an earlier bone, as Read enforces; the rest pose is
    /// local to that parent.
    /// </summary>
    public sealed class MotionBone
    {
        public string Name;
        public int Parent;
        public Vector3 RestPosition;
        public Quaternion RestRotation;
    }

    /// <summary>
    /// Positions and Rotations are indexed by frame, then bone, each frame holding one entry per
    /// bank bone.
    /// </summary>
    public sealed class MotionClip
    {
        public string Id { get; internal set; }
        public string Group { get; internal set; }
        /// <summary>
        /// Animator.StringToHash values of native state names, matched against an animator state's
        /// shortNameHash.
        /// </summary>
        public int[] NativeStates { get; internal set; }
        public bool Loop { get; internal set; }
        /// <summary>
        /// Seconds; Read rejects values at or below zero, so dividing game time by it stays finite.
        /// </summary>
        public float Duration { get; internal set; }
        internal Vector3[][] Positions;
        internal Quaternion[][] Rotations;

        /// <summary>
        /// Poses every bone at a normalized time: a looping clip wraps, any other clamps to its
        /// ends; the pose lies between the two nearest frames.
        /// </summary>
        internal void Sample(double time, Vector3[] positions, Quaternion[] rotations)
        {
            // Looping: 1.25 wraps to 0.25 and exactly 1 to 0; otherwise the time clamps to 0..1.
            double wrapped = Loop ? time - Math.Floor(time) : Math.Max(0d, Math.Min(1d, time));
            // Frames spread evenly over 0..1: with 5 frames, time 0.3 gives frame 1.2, so frames 1
            // and 2 mix at 0.2; a single frame gives frame 0 for every time.
            double frame = wrapped * (Positions.Length - 1);
            // At time 1 the frame is the last one and second is clamped to it, so no read goes
            // past the end.
            int first = (int)Math.Floor(frame), second = Math.Min(first + 1, Positions.Length - 1);
            float between = (float)(frame - first);
            // Follows the output arrays' length, so outputs must not be longer than the bank's
            // bone count.
            for (int bone = 0; bone < positions.Length; bone++)
            {
                positions[bone] = Vector3.Lerp(Positions[first][bone], Positions[second][bone], between);
                rotations[bone] = Quaternion.Slerp(Rotations[first][bone], Rotations[second][bone], between);
            }
        }
    }

    /// <summary>A skin's own skeleton and its clips, read from a PWM3 file.</summary>
    public sealed class MotionBank
    {
        public string SkinId { get; private set; }
        public MotionBone[] Bones { get; private set; }
        public MotionClip[] Clips { get; private set; }

        /// <summary>
        /// Clip ids are unique after Read, so at most one clip matches.
        /// </summary>
        public MotionClip Find(string id) =>
            Clips.FirstOrDefault(c => c.Id == id) ?? throw new KeyNotFoundException("Motion clip missing: " + id);

        public static MotionBank Read(Stream stream)
        {
            // With leaveOpen true the stream stays open after the reader is disposed; the caller
            // still owns it.
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "PWM3")
                    throw new InvalidDataException("Motion signature");
                MotionBank bank = new MotionBank { SkinId = ReadName(reader) };
                int boneCount = reader.ReadInt32(), clipCount = reader.ReadInt32();
                // Counts are checked before anything is allocated from them: 1..128 bones and
                // 1..64 clips.
                if (boneCount < 1 || boneCount > 128 || clipCount < 1 || clipCount > 64)
                    throw new InvalidDataException("Motion dimensions");
                bank.Bones = new MotionBone[boneCount];
                for (int bone = 0; bone < boneCount; bone++)
                {
                    MotionBone read = new MotionBone { Name = ReadName(reader), Parent = reader.ReadInt32() };
                    // A parent is an earlier bone, so every chain ends at a root.
                    if (bank.Bones.Take(bone).Any(b => b.Name == read.Name) || read.Parent < -1 || read.Parent >= bone)
                        throw new InvalidDataException("Motion bone " + bone);
                    // All floats pass through ReadFloat, so NaN or infinity anywhere rejects the
                    // file.
                    read.RestPosition = ReadPosition(reader);
                    read.RestRotation = ReadRotation(reader);
                    bank.Bones[bone] = read;
                }
                bank.Clips = new MotionClip[clipCount];
                for (int clip = 0; clip < clipCount; clip++)
                {
                    MotionClip read = new MotionClip { Id = ReadName(reader), Group = ReadName(reader) };
                    int stateCount = reader.ReadInt32();
                    // Clip ids must be unique, and each clip lists 0..16 native state names.
                    if (bank.Clips.Take(clip).Any(c => c.Id == read.Id) || stateCount < 0 || stateCount > 16)
                        throw new InvalidDataException("Motion clip " + clip);
                    // Only the hashes of the state names are kept.
                    read.NativeStates = Enumerable.Range(0, stateCount).Select(_ => Animator.StringToHash(ReadName(reader))).ToArray();
                    byte loop = reader.ReadByte();
                    read.Loop = loop == 1;
                    read.Duration = ReadFloat(reader);
                    int frameCount = reader.ReadInt32();
                    // The loop byte must be 0 or 1, the duration positive and the frame count
                    // 1..10000; each frame then holds one position and rotation per bone.
                    if (loop > 1 || read.Duration <= 0f || frameCount < 1 || frameCount > 10000)
                        throw new InvalidDataException("Motion clip timing " + read.Id);
                    read.Positions = new Vector3[frameCount][];
                    read.Rotations = new Quaternion[frameCount][];
                    for (int frame = 0; frame < frameCount; frame++)
                    {
                        read.Positions[frame] = new Vector3[boneCount];
                        read.Rotations[frame] = new Quaternion[boneCount];
                        for (int bone = 0; bone < boneCount; bone++)
                        {
                            read.Positions[frame][bone] = ReadPosition(reader);
                            read.Rotations[frame][bone] = ReadRotation(reader);
                        }
                    }
                    bank.Clips[clip] = read;
                }
                // Position and Length need a seekable stream; any byte after the last clip rejects
                // the file.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Trailing motion bytes");
                return bank;
            }
        }

        internal static string ReadName(BinaryReader reader)
        {
            // A name is a 32-bit byte count of 1..128 followed by that many UTF-8 bytes.
            int size = reader.ReadInt32();
            if (size < 1 || size > 128)
                throw new InvalidDataException("Name size");
            return Encoding.UTF8.GetString(reader.ReadBytes(size));
        }

        internal static float ReadFloat(BinaryReader reader)
        {
            float value = reader.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new InvalidDataException("Non-finite value");
            return value;
        }

        static Vector3 ReadPosition(BinaryReader reader) => new Vector3(ReadFloat(reader), ReadFloat(reader), ReadFloat(reader));
        static Quaternion ReadRotation(BinaryReader reader) => new Quaternion(ReadFloat(reader), ReadFloat(reader), ReadFloat(reader), ReadFloat(reader));
    }

    /// <summary>A PWE3 mesh: PWE2's layout over the motion bank's bones instead of the native rig.</summary>
    public static class SkinMesh
    {
        /// <summary>
        /// The bank must be read first, since the bone count and names are checked against it.
        /// </summary>
        public static Mesh Read(Stream stream, MotionBank bank)
        {
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "PWE3")
                    throw new InvalidDataException("Mesh signature");
                int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32(), boneCount = reader.ReadInt32();
                // Limits: 3..100000 vertices, 3..600000 indices in whole triangles, and exactly
                // the bank's bone count.
                if (vertexCount < 3 || vertexCount > 100000 || indexCount < 3 || indexCount > 600000 || indexCount % 3 != 0 || boneCount != bank.Bones.Length)
                    throw new InvalidDataException("Mesh dimensions");
                // File bones map one to one onto the bank's bones by name; joints and bind poses
                // follow the bank's order.
                int[] map = new int[boneCount];
                HashSet<int> seen = new HashSet<int>();
                for (int bone = 0; bone < boneCount; bone++)
                {
                    string name = MotionBank.ReadName(reader);
                    map[bone] = Array.FindIndex(bank.Bones, b => b.Name == name);
                    // Unknown names and two file bones naming the same bank bone are both
                    // rejected, so map ends up a permutation of the bank indices.
                    if (map[bone] < 0 || !seen.Add(map[bone]))
                        throw new InvalidDataException("Bone-name mapping");
                }
                Matrix4x4[] bindposes = new Matrix4x4[boneCount];
                for (int bone = 0; bone < boneCount; bone++)
                {
                    // A new Matrix4x4 is all zeros; each element is then read in row-major order.
                    Matrix4x4 matrix = new Matrix4x4();
                    for (int row = 0; row < 4; row++)
                        for (int column = 0; column < 4; column++)
                            matrix[row, column] = MotionBank.ReadFloat(reader);
                    // Stored at the bank index, so bind pose k belongs to bank bone k.
                    bindposes[map[bone]] = matrix;
                }
                Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                Vector2[] uvs = new Vector2[vertexCount];
                BoneWeight[] weights = new BoneWeight[vertexCount];
                for (int vertex = 0; vertex < vertexCount; vertex++)
                {
                    vertices[vertex] = new Vector3(MotionBank.ReadFloat(reader), MotionBank.ReadFloat(reader), MotionBank.ReadFloat(reader));
                    normals[vertex] = new Vector3(MotionBank.ReadFloat(reader), MotionBank.ReadFloat(reader), MotionBank.ReadFloat(reader));
                    uvs[vertex] = new Vector2(MotionBank.ReadFloat(reader), MotionBank.ReadFloat(reader));
                    int[] joints = new int[4];
                    for (int j = 0; j < 4; j++)
                    {
                        int joint = reader.ReadInt32();
                        if (joint < 0 || joint >= boneCount)
                            throw new InvalidDataException("Joint index");
                        // Checked against the file's bone count, then remapped to bank order.
                        joints[j] = map[joint];
                    }
                    float[] w = new float[4];
                    for (int j = 0; j < 4; j++)
                        if ((w[j] = MotionBank.ReadFloat(reader)) < 0f)
                            throw new InvalidDataException("Negative weight");
                    // Weights must be non-negative and sum to 1 within 0.0001: 0.5, 0.3, 0.2, 0
                    // passes; 0.5, 0.5, 0.1, 0 fails.
                    if (Mathf.Abs(w.Sum() - 1f) > 0.0001f)
                        throw new InvalidDataException("Weight sum");
                    weights[vertex] = new BoneWeight { boneIndex0 = joints[0], boneIndex1 = joints[1], boneIndex2 = joints[2], boneIndex3 = joints[3], weight0 = w[0], weight1 = w[1], weight2 = w[2], weight3 = w[3] };
                }
                int[] triangles = new int[indexCount];
                for (int index = 0; index < indexCount; index++)
                    if ((triangles[index] = reader.ReadInt32()) < 0 || triangles[index] >= vertexCount)
                        throw new InvalidDataException("Triangle index");
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Trailing mesh bytes");
                // 32-bit indices above 65535 vertices, past what a 16-bit index can address.
                Mesh mesh = new Mesh
                {
                    name = bank.SkinId + "_Mesh",
                    indexFormat = vertexCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                    vertices = vertices,
                    normals = normals,
                    uv = uvs,
                    boneWeights = weights,
                    bindposes = bindposes,
                    triangles = triangles
                };
                // Bounds come from the vertex positions, since the file holds none.
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }

    /// <summary>Read from the attachments file's schema; item attachments are not integrated.</summary>
    [Serializable]
    public sealed class SkinItemAttachmentRule
    {
    }
}
