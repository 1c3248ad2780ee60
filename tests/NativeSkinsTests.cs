/*
 * Tests the FalseSonNativeSkins plugin by starting it through Host, either on the shipped data or
 * on a copied folder where one mesh file is replaced and its hash rewritten in every manifest.
 * Each test reads the log markers, the body and display skin lists, the skin catalog and the
 * registered meshes. Two tests also check the helpers used by startup: StartupGuard, which runs a
 * nested enumerator under a deadline, and GetSkinRenderers.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Valnetix.FalseSonNativeSkins;
using Xunit;

public class NativeSkinsTests
{
    /// <summary>
    /// Seventy file bone names, bone00 to bone69; the "00" format pads each index to two digits.
    /// </summary>
    static readonly string[] Rig = Enumerable.Range(0, 70).Select(i => "bone" + i.ToString("00")).ToArray();

    /// <summary>
    /// Gives each bone's bindpose an x translation of 0.1 times its index, for example 0.5 for bone
    /// 5, so a test can tell from a bindpose which bone it belongs to.
    /// </summary>
    static Matrix4x4 Bind(int bone)
    {
        var m = Matrix4x4.identity;
        m[0, 3] = 0.1f * bone;
        return m;
    }

    [Fact]
    public void Startup_registers_the_pack_on_body_and_display_before_the_skin_catalog()
    {
        // A null folder makes Host load from AppContext.BaseDirectory, where the shipped data
        // sits.
        var world = Host.Start(null, typeof(FalseSonNativeSkins));

        Assert.Contains("FALSESON_NATIVE_SKIN_PREPARED id=ValnetixFalseSonE1Ember", Host.Log.ToString());
        Assert.Contains("FALSESON_NATIVE_SKINS_REGISTERED count=1", Host.Log.ToString());
        Assert.Equal(new[] { "skinFalseSonDefault", "ValnetixFalseSonE1Ember" }, world.BodySkins().Select(s => s.name));
        Assert.Equal(world.BodySkins(), world.DisplaySkins());
        Assert.Equal(world.BodySkins(), SkinCatalog.skinsByBody["FalseSonBody"]);

        // Index 1 is the Ember skin; its cloth replacement is expected to be a mesh with no
        // vertices.
        world.Model.GetComponent<ModelSkinController>().ApplySkin(1);
        Assert.Equal("ValnetixFalseSonE1Ember_Body", world.Model.Renderer("FalseSon_Body").sharedMesh.name);
        Assert.Equal("ValnetixFalseSonE1Ember_Maul", world.Model.Renderer("L_FalseSon_Weapon").sharedMesh.name);
        Assert.Empty(world.Model.Renderer("FalseSon_Cloth").sharedMesh.vertices);
    }

    /// <summary>
    /// A hash fault appends "x" without touching the manifest. A weight sum fault writes weights
    /// that add up to 1.1. A trailing bytes fault adds one zero byte. In the last two cases Replace
    /// updates the hash, so only the content is wrong.
    /// </summary>
    [Theory]
    [InlineData("hash")]
    [InlineData("weight sum")]
    [InlineData("trailing bytes")]
    public void A_bad_asset_rolls_both_lists_back(string fault)
    {
        string folder = Host.CopyData();
        string body = Path.Combine(folder, "ember-body.pwe2");
        if (fault == "hash")
            File.AppendAllText(body, "x");
        else
            Host.Replace(folder, "ember-body.pwe2", fault == "trailing bytes"
                ? File.ReadAllBytes(body).Append((byte)0).ToArray()
                : Host.Mesh("PWE2", Rig, Bind, 0, new[] { 0.5f, 0.5f, 0.1f, 0f }));

        var world = Host.Start(folder, typeof(FalseSonNativeSkins));

        Assert.Contains("FALSESON_NATIVE_SKINS_DISABLED", Host.Log.ToString());
        Assert.DoesNotContain("FALSESON_NATIVE_SKINS_REGISTERED", Host.Log.ToString());
        // After a rollback the body list holds only the native skin, and the display list is
        // empty.
        Assert.Equal(new[] { world.NativeSkin }, world.BodySkins());
        Assert.Empty(world.DisplaySkins());
    }

    [Fact]
    public void A_mesh_listing_the_rig_in_another_order_registers_in_the_rig_order()
    {
        string folder = Host.CopyData();
        string[] reversed = Rig.Reverse().ToArray();
        // File bone i is Rig[69 - i], and Bind(69 - i) keeps each name's own bindpose. The joint 0
        // in the file therefore names bone69.
        Host.Replace(folder, "ember-body.pwe2", Host.Mesh("PWE2", reversed, i => Bind(69 - i), 0, new[] { 0.5f, 0.3f, 0.2f, 0f }));

        var world = Host.Start(folder, typeof(FalseSonNativeSkins));

        var mesh = world.BodySkins()[1].skinDefParams.meshReplacements[0].mesh;
        // After remapping to rig order, bindpose i carries 0.1 × i again, and the file's joint 0
        // becomes rig index 69.
        Assert.All(Enumerable.Range(0, 70), i => Assert.Equal(0.1f * i, mesh.bindposes[i][0, 3], 4));
        Assert.Equal(69, mesh.boneWeights[0].boneIndex0);
    }

    [Fact]
    public void Load_and_menu_recopy_the_display_list_until_the_plugin_is_destroyed()
    {
        var world = Host.Start(null, typeof(FalseSonNativeSkins));
        var display = world.DisplayModel.GetComponent<ModelSkinController>();

        // Both game events are expected to restore a cleared display list until the plugin's
        // GameObject is gone.
        display.skins = new SkinDef[0];
        RoR2Application.onLoad?.Invoke();
        Assert.Equal(world.BodySkins(), display.skins);
        display.skins = new SkinDef[0];
        RoR2.UI.MainMenu.MainMenuController.OnMainMenuInitialised?.Invoke();
        Assert.Equal(world.BodySkins(), display.skins);

        UnityEngine.Object.Destroy(BepInEx.Bootstrap.Chainloader.plugins.Last().gameObject);
        display.skins = new SkinDef[0];
        RoR2Application.onLoad?.Invoke();
        Assert.Empty(display.skins);
    }

    /// <summary>
    /// The finally block runs after() whether the enumerator finishes or is disposed, which lets a
    /// test see that the guard disposed the work it ran.
    /// </summary>
    static IEnumerator Steps(Action after)
    {
        try
        {
            yield return Inner();
            yield return 1;
            yield return 2;
        }
        finally { after(); }
    }

    static IEnumerator Inner()
    {
        yield return "inner";
    }

    [Fact]
    public void StartupGuard_reports_failure_deadline_and_cancel_once_each()
    {
        Exception failure = null;
        // A factory that throws is expected to end the run on its first MoveNext and pass the
        // exception to the failure callback.
        var run = StartupGuard.Run(() => throw new InvalidDataException("bad"), () => false, e => failure = e);
        Assert.False(run.MoveNext());
        Assert.IsType<InvalidDataException>(failure);

        int steps = 0;
        bool disposed = false;
        // The deadline predicate first returns true on its third call. Current is expected to be
        // "inner" rather than the enumerator Inner() returns, so the guard steps into nested
        // enumerators.
        run = StartupGuard.Run(() => Steps(() => disposed = true), () => ++steps > 2, e => failure = e);
        Assert.True(run.MoveNext());
        Assert.Equal("inner", run.Current);
        Assert.False(run.MoveNext());
        Assert.IsType<TimeoutException>(failure);
        Assert.True(disposed);

        failure = null;
        disposed = false;
        // With no deadline, only disposing the run is left to end it. That is expected to report
        // OperationCanceledException and dispose the inner work.
        run = StartupGuard.Run(() => Steps(() => disposed = true), () => false, e => failure = e);
        Assert.True(run.MoveNext());
        ((IDisposable)run).Dispose();
        Assert.IsType<OperationCanceledException>(failure);
        Assert.True(disposed);
    }

    [Fact]
    public void Select_keeps_the_best_ranked_renderer_of_each_name()
    {
        // Build alone loads no plugin, so only the world's own renderers are in the model.
        var world = FalseSonWorld.Build();
        // A second renderer with the body's name, nested under a bone; only the original is
        // expected to survive.
        var extra = new GameObject("FalseSon_Body");
        extra.transform.parent = world.Model.transform.Find("bone05");
        extra.AddComponent<SkinnedMeshRenderer>();

        var found = world.Model.GetSkinRenderers<SkinnedMeshRenderer>(true);

        Assert.Equal(new[] { "FalseSon_Body", "FalseSon_Cloth", "L_FalseSon_Weapon" }, found.Select(r => r.name));
        Assert.Same(world.Model.Renderer("FalseSon_Body"), found[0]);

        // Outside a model no renderer has a rank, so both bodies stay, ordered by path.
        var twin = new GameObject("FalseSon_Body");
        twin.transform.parent = world.Display.transform;
        var twinRenderer = twin.AddComponent<SkinnedMeshRenderer>();
        var bodies = world.Display.GetSkinRenderers<SkinnedMeshRenderer>(true).Where(r => r.name == "FalseSon_Body").ToArray();
        Assert.Equal(2, bodies.Length);
        Assert.Same(twinRenderer, bodies[0]);
    }
}
