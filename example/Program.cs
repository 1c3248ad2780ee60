// The host's part and no more: builds the stand-in False Son, loads the plugins from their plugin
// folders (default: the built ones; else the folders given), runs the startup, raises the load and
// menu events and prints both skin lists; then wears the penguin, running and dying, then the
// native skin, and last unloads the penguin plugin.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Eclipse.AdvancedSkins;
using EntityStates;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;

// The folder four levels above the build output is taken as the one holding the plugin folders.
string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
string[] folders = args.Length > 0 ? args
    : new[] { "001_ValnetixFalseSonNativeSkins", "002_EclipsePlaytestFalseSonE3" }.Select(f => Path.Combine(root, f, "bin", "plugin")).ToArray();
var world = FalseSonWorld.Build();
// Plugins load after the world exists, and a DLL may yield several plugins.
var plugins = folders.SelectMany(f => Directory.GetFiles(f, "*.dll")).SelectMany(Chainloader.Load).ToArray();
// Initializers run once every plugin is loaded, then the load and main-menu events.
SystemInitializerAttribute.Execute();
RoR2Application.onLoad?.Invoke();
MainMenuController.OnMainMenuInitialised?.Invoke();
var controller = world.Model.GetComponent<ModelSkinController>();
Console.WriteLine("body skins: " + string.Join(", ", controller.skins.Select(s => s.name)));
Console.WriteLine("display skins: " + string.Join(", ", world.DisplayModel.GetComponent<ModelSkinController>().skins.Select(s => s.name)));
// The run ends here when no plugin added a skin by this name.
int penguin = Array.FindIndex(controller.skins, s => s.name == "EclipsePlaytestFalseSonE3Penguin");
if (penguin < 0)
    return;

var renderers = FalseSonWorld.RendererNames.Select(n => world.Model.transform.Find(n).GetComponent<SkinnedMeshRenderer>()).ToArray();
var motion = world.Model.GetComponent<AdvancedSkinModel>();
var motor = world.Body.GetComponent<CharacterMotor>();
var animator = world.Model.GetComponent<Animator>();
// Steps 60 frames per second and logs each tenth, about every 0.17 s of game time, with the
// composed layers and the body renderer's second bone.
void Frames(int count, string label)
{
    for (int i = 1; i <= count; i++)
    {
        Engine.Frame(1f / 60f);
        if (i % 10 == 0)
            Console.WriteLine($"{label} t={Time.time:F2}: " + string.Join("; ", motion.Composed.Select(l => l.Group + " " + string.Join(",", l.Samples.Select(s => $"{s.Clip.Id}@{s.Time:F3}"))))
                + $" | {renderers[0].bones[1].name} {renderers[0].bones[1].localPosition}");
    }
}
Console.WriteLine("wearing the penguin");
controller.ApplySkin(penguin);
motor.isGrounded = true;
animator.Play("Run", animator.GetLayerIndex("Body"), 0f);
motor.velocity = new Vector3(3f, 0f, 0f);
Frames(30, "running 3 m/s");
motor.velocity = new Vector3(9f, 0f, 0f);
Frames(30, "running 9 m/s");
world.Body.GetComponent<EntityStateMachine>().state = new GenericCharacterDeath();
Frames(30, "dying");
world.Body.GetComponent<EntityStateMachine>().state = null;

Console.WriteLine("wearing the native skin");
controller.ApplySkin(0);
// One frame lets LateUpdate see the native skin and put the native bones back.
Engine.Frame(1f / 60f);
// True when the body renderer's bones match the cloth renderer's native ones.
Console.WriteLine($"body bones native: {renderers[0].bones.SequenceEqual(renderers[1].bones)} (first {renderers[0].bones[0].name})");
Console.WriteLine($"cloth mesh: {renderers[1].sharedMesh.name}, weapon mesh: {renderers[2].sharedMesh.name}");

Console.WriteLine("unloading the penguin plugin");
// Destroying the plugin's GameObject destroys the plugin; the skin is then applied again to see
// whether its motion still runs.
UnityEngine.Object.Destroy(plugins.Single(p => p is EclipsePlaytestFalseSonE3.Penguin).gameObject);
controller.ApplySkin(penguin);
Frames(30, "penguin worn after unload");
// bone00 is the native first bone, so any other name means custom bones are still on the renderer.
Console.WriteLine($"penguin animated after unload: {renderers[0].bones[0].name != "bone00"}");
