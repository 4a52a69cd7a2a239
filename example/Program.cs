// Starts a plugin DLL as BepInEx would, builds a small world around it, runs frames and prints the
// outlines that the plugin computed; then a peer connects, the client receives what the server sent,
// and it disconnects. Usage: dotnet run --project example -- <plugin DLL>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

if (args.Length != 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <plugin DLL>");
    return 1;
}

using var world = new World();
world.LoadPlugin(Assembly.LoadFrom(Path.GetFullPath(args[0])));
Console.WriteLine("config folder: " + Path.GetFullPath(Path.Combine("BepInEx", "config")));

GameObject[] prefabs =
{
    world.Item("SwordSteel", ItemType.OneHandedWeapon, SkillType.Swords, 6),
    world.Item("BattleaxeHeavy", ItemType.TwoHandedWeapon, SkillType.Axes, 9),
    world.Item("BowHunter", ItemType.Bow, SkillType.Bows, 12),
    world.Item("CrossbowLight", ItemType.Bow, SkillType.Crossbows, 17),
    world.Item("StaffEmber", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, 3),
    world.Item("ShieldRound", ItemType.Shield, SkillType.None, 8),
    world.Item("PickaxeStone", ItemType.OneHandedWeapon, SkillType.Pickaxes, 7),
    world.Item("WoodPlank", ItemType.Material, SkillType.None, 1),
};
world.StartGame(prefabs);

// Every item lies once on the ground; the local player holds the sword, and another character the
// battleaxe, whose quality its owner has written to the network as 11.
var shown = new List<GameObject>();
for (int i = 0; i < prefabs.Length; i++)
{
    GameObject drop = world.Spawn(prefabs[i]);
    drop.transform.position = new Vector3(i * 2f, 0f, 0f);
    shown.Add(drop);
}
shown.Add(world.Equip(world.Character("LocalPlayer", true), prefabs[0]));
Humanoid other = world.Character("OtherPlayer", false);
(other.GetComponent(typeof(ZNetView)) as ZNetView).GetZDO().Set("RightItemQuality", 11);
shown.Add(world.Equip(other, prefabs[1]));

world.Frames(10);
Print(shown);

Console.WriteLine("-- a peer connects to the server");
var peer = new ZNetPeer { m_uid = 2, m_playerName = "Guest" };
ZNet.instance.OnNewConnection(peer);
foreach (ZRoutedRpc.RoutedCall call in ZRoutedRpc.instance.m_sent)
{
    Console.WriteLine("sent to " + call.m_target + ": " + call.m_methodName + " " + string.Join(" ", call.m_parameters));
}
Console.WriteLine("-- the host plays the client and receives what was sent");
ZNet.instance.m_isServer = false;
ZRoutedRpc.instance.Deliver(1);
world.Frames(5);
Print(shown.Take(1));
Console.WriteLine("-- the client disconnects");
ZNet.instance.Disconnect(peer);
return 0;

// For each outlined renderer: its category and quality, then each outline copy.
static void Print(IEnumerable<GameObject> objects)
{
    foreach (Component controller in objects.SelectMany(o => o.GetComponentsInChildren(typeof(MonoBehaviour), true)).Where(c => c.GetType().Name == "WeaponOutlineController"))
    {
        Console.WriteLine(controller.transform.root.name + "/" + controller.name + ": " + Field(controller, "WeaponCategory") + ", quality " + Field(controller, "_cachedQuality"));
        foreach (Transform copy in controller.GetComponentsInChildren(typeof(Transform), true).Cast<Transform>().Where(t => t.parent == controller.transform))
        {
            Material material = (copy.GetComponent(typeof(Renderer)) as Renderer)?.sharedMaterial;
            Console.WriteLine("  " + copy.name + (copy.gameObject.activeSelf ? " shown" : " hidden") + ", scale " + copy.localScale.x.ToString("F4")
                + ", offset " + (copy.position - controller.transform.position) + ", colour " + (material != null ? material.GetColor(Shader.PropertyToID("_Color")).ToString() : "none"));
        }
    }
}

static object Field(object target, string name) => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
