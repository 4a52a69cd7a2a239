using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimWeaponContourMod;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts the plugin in a folder of its own, as the chainloader would, with a world of its
/// own. Harmony patches last for the process, so those of the previous start are taken off first.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected readonly World world = new World();
    protected readonly StringWriter log = new StringWriter();
    private readonly string _folder = Directory.CreateTempSubdirectory("contour-test").FullName;

    protected PluginTest()
    {
        Directory.SetCurrentDirectory(_folder);
        Console.SetOut(log);
        StartPlugin();
    }

    protected void StartPlugin()
    {
        new Harmony("tests").UnpatchAll();
        world.LoadPlugin(typeof(WeaponContourPlugin).Assembly);
    }

    protected string ConfigPath => Directory.GetFiles(Path.Combine(_folder, "BepInEx", "config")).Single();

    protected static WeaponOutlineController Controller(GameObject item) => item.GetComponentsInChildren(typeof(WeaponOutlineController), true).SingleOrDefault() as WeaponOutlineController;

    // The outline copy of that name under the item's controller, or null.
    protected static GameObject Copy(GameObject item, string name) => Controller(item).GetComponentsInChildren(typeof(Transform), true).Cast<Transform>().FirstOrDefault(t => t.name == name)?.gameObject;

    protected static Material MaterialOf(GameObject copy) => (copy.GetComponent(typeof(Renderer)) as Renderer).sharedMaterial;

    protected static Color ColourOf(GameObject copy, string property = "_Color") => MaterialOf(copy).GetColor(Shader.PropertyToID(property));

    // The item's own renderer: the first one under it, as World makes it.
    protected static Renderer RendererOf(GameObject item) => item.GetComponentsInChildren(typeof(Renderer), true)[0] as Renderer;

    protected static void SetQuality(GameObject drop, int quality) => (drop.GetComponent(typeof(ItemDrop)) as ItemDrop).m_itemData.m_quality = quality;

    protected static void AssertColour(Color expected, Color actual)
    {
        Assert.Equal(new[] { expected.r, expected.g, expected.b, expected.a }, new[] { actual.r, actual.g, actual.b, actual.a }, (x, y) => Math.Abs(x - y) < 0.001f);
    }

    public virtual void Dispose()
    {
        world.Dispose();
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_folder, true);
    }
}
