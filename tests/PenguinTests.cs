/*
 * Tests the Penguin plugin and the AdvancedSkins code it uses. They cover registration on the body
 * and display models, rollback when the shipped motion bank is edited, the motion and mesh
 * readers' checks, display resync on game events, and runtime animation. Animation tests wear the
 * skin, set motor or state machine values, and step Engine.Frame at 1/60 s per frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Eclipse.AdvancedSkins;
using EclipsePlaytestFalseSonE3;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

public class PenguinTests
{
    /// <summary>
    /// Read fresh on each use, so a test can change its copy of the bytes.
    /// </summary>
    static byte[] ShippedBank => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "penguin.pwm3"));
    /// <summary>
    /// ASCII decoding maps each byte to one char, so the index found is also a byte offset.
    /// </summary>
    static int IndexOf(byte[] data, string text) => Encoding.ASCII.GetString(data).IndexOf(text, StringComparison.Ordinal);

    [Fact]
    public void Startup_registers_the_penguin_once_with_templates_and_definition()
    {
        var world = Host.Start(null, typeof(Penguin));

        Assert.Contains("FALSESON_E3_REGISTERED revision=1 customBones=5", Host.Log.ToString());
        Assert.Equal(new[] { "skinFalseSonDefault", Penguin.SkinId }, world.BodySkins().Select(s => s.name));
        Assert.Equal(world.BodySkins(), world.DisplaySkins());
        Assert.True(world.Model.GetComponent<AdvancedSkinModel>().HasNativeSnapshot);
        Assert.True(world.DisplayModel.GetComponent<AdvancedSkinModel>().HasNativeSnapshot);
        var mesh = AdvancedSkinApplications.Find(world.BodySkins()[1]);
        Assert.Same(mesh, world.BodySkins()[1].skinDefParams.meshReplacements[0].mesh);
        Assert.Equal("idle", AdvancedSkinRegistry.Find(mesh).FallbackClip);

        // Running the initializers a second time must keep the same array instance.
        var skins = world.BodySkins();
        SystemInitializerAttribute.Execute();
        Assert.Same(skins, world.BodySkins());
    }

    [Fact]
    public void A_motion_bank_without_death_fails_registration_and_changes_no_list()
    {
        string folder = Host.CopyData();
        byte[] bank = ShippedBank;
        // Index 4 of "death" is its last letter; overwriting it leaves the bank with no clip by
        // that name.
        bank[IndexOf(bank, "death") + 4] = (byte)'x';
        Host.Replace(folder, "penguin.pwm3", bank);

        var world = Host.Start(folder, typeof(Penguin));

        Assert.Contains("FALSESON_E3_REGISTRATION_FAILED", Host.Log.ToString());
        Assert.Equal(new[] { world.NativeSkin }, world.BodySkins());
        // Null through Host.DisplaySkins, so no skin list reached the display model.
        Assert.Null(world.DisplaySkins());
    }

    [Theory]
    [InlineData("trailing byte")]
    [InlineData("parent not earlier")]
    [InlineData("loop byte")]
    [InlineData("missing clip")]
    public void The_motion_reader_refuses_a_broken_bank(string fault)
    {
        byte[] bank = ShippedBank;
        if (fault == "trailing byte") bank = bank.Append((byte)0).ToArray();
        if (fault == "parent not earlier") bank[IndexOf(bank, "penguin_root") + 12] = 0;
        if (fault == "loop byte") bank[IndexOf(bank, "Idle") + 4] = 2;

        // A missing clip is not a structural fault. Read succeeds, and only the lookup of an
        // unknown id throws.
        if (fault == "missing clip")
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => MotionBank.Read(new MemoryStream(bank)).Find("swim"));
        else
            Assert.Throws<InvalidDataException>(() => MotionBank.Read(new MemoryStream(bank)));
    }

    [Fact]
    public void The_mesh_reader_maps_file_bones_onto_the_bank_by_name()
    {
        var bank = MotionBank.Read(new MemoryStream(ShippedBank));
        // The file lists the bank's bones in reverse. Marked(i) puts the file index i into each
        // bindpose's x translation.
        string[] reversed = bank.Bones.Select(b => b.Name).Reverse().ToArray();
        Matrix4x4 Marked(int i) { var m = Matrix4x4.identity; m[0, 3] = i; return m; }

        var mesh = SkinMesh.Read(new MemoryStream(Host.Mesh("PWE3", reversed, Marked, 0, new[] { 1f, 0f, 0f, 0f })), bank);

        // In bank order, bone j is file bone 4 - j, so the translations read 4, 3, 2, 1, 0. The
        // file's joint 0 maps to bank index 4.
        Assert.Equal(new[] { 4f, 3f, 2f, 1f, 0f }, mesh.bindposes.Select(m => m[0, 3]));
        Assert.Equal(4, mesh.boneWeights[0].boneIndex0);
        // A duplicated name makes the mapping ambiguous, and the reader is expected to refuse it.
        reversed[0] = reversed[1];
        Assert.Throws<InvalidDataException>(() => SkinMesh.Read(new MemoryStream(Host.Mesh("PWE3", reversed, Marked, 0, new[] { 1f, 0f, 0f, 0f })), bank));
    }

    [Fact]
    public void Display_sync_prepares_the_display_again_and_logs_a_destroyed_one()
    {
        var world = Host.Start(null, typeof(Penguin));
        var display = world.DisplayModel.GetComponent<ModelSkinController>();
        var renderer = world.DisplayModel.Renderer("FalseSon_Body");
        var nativeMesh = renderer.sharedMesh;
        // Clearing both the list and the mesh checks that the menu event restores the native mesh
        // as well as the skins.
        display.skins = new SkinDef[0];
        renderer.sharedMesh = null;

        RoR2.UI.MainMenu.MainMenuController.OnMainMenuInitialised?.Invoke();
        Assert.Equal(world.BodySkins(), display.skins);
        Assert.Same(nativeMesh, renderer.sharedMesh);

        UnityEngine.Object.Destroy(world.DisplayModel);
        RoR2Application.onLoad?.Invoke();
        Assert.Contains("FALSESON_E3_DISPLAY_FAILED", Host.Log.ToString());
    }

    /// <summary>
    /// Starts the plugin, applies the penguin skin at index 1 and grounds the motor.
    /// </summary>
    static FalseSonWorld Wear()
    {
        var world = Host.Start(null, typeof(Penguin));
        world.Model.GetComponent<ModelSkinController>().ApplySkin(1);
        world.Body.GetComponent<CharacterMotor>().isGrounded = true;
        return world;
    }

    static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            Engine.Frame(1f / 60f);
    }

    /// <summary>
    /// After wearing, the body renderer's bones are the penguin bones, so lookups go by their
    /// names.
    /// </summary>
    static Transform Bone(FalseSonWorld world, string name) => world.Model.Renderer("FalseSon_Body").bones.Single(b => b.name == name);

    static void Run(FalseSonWorld world, float speed)
    {
        var animator = world.Model.GetComponent<Animator>();
        animator.Play("Run", animator.GetLayerIndex("Body"), 0f);
        world.Body.GetComponent<CharacterMotor>().velocity = new Vector3(speed, 0f, 0f);
    }

    [Fact]
    public void With_no_candidate_the_fallback_clip_poses_the_bones()
    {
        var world = Wear();
        Frames(30);

        Assert.Empty(world.Model.GetComponent<AdvancedSkinModel>().Composed);
        // With nothing composed, the fallback clip still drives the body bone, to y 0.52 here.
        Assert.Equal(0.52f, Bone(world, "penguin_body").localPosition.y, 3);
    }

    [Fact]
    public void The_gait_clip_time_follows_the_motor_speed()
    {
        var world = Wear();
        var model = world.Model.GetComponent<AdvancedSkinModel>();
        Run(world, 2f);
        Frames(30);
        double before = model.Composed.Single().Samples.Single().Time;
        Frames(30);

        Assert.Equal("run", model.Composed.Single().Samples.Single().Clip.Id);
        // 30 frames are 0.5 s. At speed 2 the clip time should advance by 0.5 × 2 × 0.62 / 0.48 ≈
        // 1.29.
        Assert.Equal(0.5 * 2f * 0.62f / 0.48f, model.Composed.Single().Samples.Single().Time - before, 2);
    }

    [Fact]
    public void Death_overrides_the_native_motion()
    {
        var world = Wear();
        Run(world, 6f);
        world.Body.GetComponent<EntityStateMachine>().state = new GenericCharacterDeath();
        Frames(90);

        // After 90 frames (1.5 s) a death layer is expected on top of locomotion, and it sets the
        // body bone's pose.
        Assert.Equal(new[] { "locomotion", "death" }, world.Model.GetComponent<AdvancedSkinModel>().Composed.Select(l => l.Group));
        Assert.Equal(0.2f, Bone(world, "penguin_body").localPosition.y, 3);
    }

    [Fact]
    public void Another_skin_gives_back_the_native_bones_and_companion_meshes()
    {
        var world = Wear();
        Frames(1);
        Assert.Equal("penguin_root", world.Model.Renderer("FalseSon_Body").bones[0].name);
        Assert.Empty(world.Model.Renderer("FalseSon_Cloth").sharedMesh.vertices);

        // Skin 0 is the native default; it is expected to restore the cloth's bones and both
        // companion meshes.
        world.Model.GetComponent<ModelSkinController>().ApplySkin(0);
        Frames(1);

        Assert.Equal(world.Model.Renderer("FalseSon_Cloth").bones, world.Model.Renderer("FalseSon_Body").bones);
        Assert.Equal("FalseSon_Cloth_Mesh", world.Model.Renderer("FalseSon_Cloth").sharedMesh.name);
        Assert.Equal("L_FalseSon_Weapon_Mesh", world.Model.Renderer("L_FalseSon_Weapon").sharedMesh.name);
    }

    [Fact]
    public void After_the_plugin_is_destroyed_the_penguin_is_not_animated()
    {
        var world = Wear();
        // The last loaded plugin is Penguin. Destroying it should restore the native bones and
        // drop its mesh application.
        UnityEngine.Object.Destroy(BepInEx.Bootstrap.Chainloader.plugins.Last().gameObject);
        Frames(2);

        Assert.Equal("bone00", world.Model.Renderer("FalseSon_Body").bones[0].name);
        Assert.Null(AdvancedSkinApplications.Find(world.BodySkins()[1]));
    }
}
