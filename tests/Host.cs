using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

// The host is static, so tests run one at a time, each in a world of its own.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts plugins the way the loader and the game do, and keeps what they log.</summary>
static class Host
{
    public static StringWriter Log = new StringWriter();

    /// <summary>A new folder with the shipped data of both plugins, for a test to change.</summary>
    public static string CopyData()
    {
        string folder = Directory.CreateTempSubdirectory("falseson").FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith("-assets.json") || new[] { ".png", ".pwe2", ".pwe3", ".pwm3" }.Contains(Path.GetExtension(f))))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        return folder;
    }

    /// <summary>Writes a data file and puts its new hash into the manifest that names it.</summary>
    public static void Replace(string folder, string file, byte[] bytes)
    {
        string old = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, file))));
        File.WriteAllBytes(Path.Combine(folder, file), bytes);
        foreach (var manifest in Directory.GetFiles(folder, "*-assets.json"))
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace(old, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes))));
    }

    /// <summary>Builds the world, loads the plugins as if their DLLs stood in the folder, runs the startup.</summary>
    public static FalseSonWorld Start(string folder, params Type[] plugins)
    {
        var world = FalseSonWorld.Build();
        Console.SetOut(Log = new StringWriter());
        foreach (var type in plugins)
            Chainloader.Load(type, Path.Combine(folder ?? AppContext.BaseDirectory, type.Assembly.GetName().Name + ".dll"));
        SystemInitializerAttribute.Execute();
        return world;
    }

    public static SkinDef[] BodySkins(this FalseSonWorld world) => world.Model.GetComponent<ModelSkinController>().skins;
    public static SkinDef[] DisplaySkins(this FalseSonWorld world) => world.DisplayModel.GetComponent<ModelSkinController>()?.skins;
    public static SkinnedMeshRenderer Renderer(this GameObject model, string name) => model.transform.Find(name).GetComponent<SkinnedMeshRenderer>();

    /// <summary>A PWE2/PWE3 mesh of one triangle whose vertices all hang on one file bone.</summary>
    public static byte[] Mesh(string magic, string[] bones, Func<int, Matrix4x4> bindpose, int joint, float[] weights)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes(magic));
        writer.Write(3);
        writer.Write(3);
        writer.Write(bones.Length);
        foreach (var bone in bones)
        {
            writer.Write(bone.Length);
            writer.Write(Encoding.UTF8.GetBytes(bone));
        }
        for (int i = 0; i < bones.Length; i++)
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    writer.Write(bindpose(i)[row, column]);
        for (int vertex = 0; vertex < 3; vertex++)
        {
            for (int f = 0; f < 8; f++) writer.Write((float)vertex);
            for (int j = 0; j < 4; j++) writer.Write(joint);
            foreach (var weight in weights) writer.Write(weight);
        }
        foreach (var index in new[] { 0, 1, 2 }) writer.Write(index);
        return stream.ToArray();
    }
}
