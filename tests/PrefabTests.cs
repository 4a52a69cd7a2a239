/*
 * Checks, in a simulated game world, which items and renderers get a WeaponOutlineController once
 * the game starts, how the outline copies mirror the renderer they belong to, and which category
 * each item is sorted into. Each test builds prefabs with world.Item and adds meshes with
 * world.AddMesh. It calls world.StartGame before reading any results. It then asserts on the
 * components found under a prefab, or under a spawned copy after one frame. Controllers are
 * searched with includeInactive true, so renderers on inactive children count too. Categories are
 * compared as the exact strings that WeaponCategory reports.
 */
using System.Linq;
using UnityEngine;
using ValheimWeaponContourMod;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

// Shared by both plugins' tests: each project names the outline copies that its plugin makes.
public partial class PrefabTests : PluginTest
{
    [Fact]
    public void SceneAwakeGivesEveryWeaponRendererOneControllerAndSkipsTheRest()
    {
        GameObject sword = world.Item("SwordIron", ItemType.OneHandedWeapon, SkillType.Swords, 5);
        // This skinned mesh is inactive but must still get a controller, since the search below
        // includes inactive objects and the expected list names "sheath".
        world.AddMesh(sword, "sheath", typeof(SkinnedMeshRenderer)).gameObject.SetActive(false);
        // Renderers named like the outline copies, and GlowParticles, are expected to be passed
        // over: only SwordIron_mesh and sheath may end up with controllers.
        foreach (string copy in OutlineCopies)
        {
            world.AddMesh(sword, copy, typeof(MeshRenderer));
        }
        world.AddMesh(sword, "GlowParticles", typeof(MeshRenderer));
        GameObject[] skipped =
        {
            world.Item("ShieldWood", ItemType.Shield, SkillType.Clubs, 5),
            world.Item("Hammer", ItemType.OneHandedWeapon, SkillType.Clubs, 5),
            world.Item("Hoe", ItemType.OneHandedWeapon, SkillType.Clubs, 5),
            world.Item("Cultivator", ItemType.OneHandedWeapon, SkillType.Clubs, 5),
            world.Item("PickaxeIron", ItemType.TwoHandedWeapon, SkillType.Pickaxes, 5),
            world.Item("FishingRod", ItemType.OneHandedWeapon, SkillType.Clubs, 5),
            world.Item("Torch", ItemType.OneHandedWeapon, SkillType.None, 5),
            world.Item("Resin", ItemType.Material, SkillType.None, 5),
            world.Root("SwordOnTheWall"),
        };
        // This is marked as a prefab asset, so its scripts get no messages in the stub. Its blade
        // renderer is expected to stay without a controller.
        skipped.Last().isPrefabAsset = true;
        world.AddMesh(skipped.Last(), "blade", typeof(MeshRenderer));

        world.StartGame(skipped.Append(sword).ToArray());
        // The second StartGame, with the sword alone, must not add a second set, because the sword
        // is still expected to hold exactly two controllers.
        world.StartGame(sword);

        Component[] controllers = sword.GetComponentsInChildren(typeof(WeaponOutlineController), true);
        Assert.Equal(new[] { "SwordIron_mesh", "sheath" }, controllers.Select(c => c.name));
        // Both controllers on the sword take the category of the item, whichever renderer each one
        // sits on.
        Assert.All(controllers, c => Assert.Equal("Одноручные мечи", (c as WeaponOutlineController).WeaponCategory));
        // Shields, tools such as the hammer, hoe, cultivator, pickaxe and fishing rod, the torch
        // and non-weapons must all get no controller at all.
        Assert.All(skipped, p => Assert.Empty(p.GetComponentsInChildren(typeof(WeaponOutlineController), true)));
    }

    [Fact]
    public void OutlineCopiesShowTheirRenderersMeshAndBones()
    {
        GameObject prefab = world.Item("SwordIron", ItemType.OneHandedWeapon, SkillType.Swords, 6);
        (world.AddMesh(prefab, "cloth", typeof(SkinnedMeshRenderer)) as SkinnedMeshRenderer).bones = new[] { prefab.transform };
        world.StartGame(prefab);
        GameObject drop = world.Spawn(prefab);
        // One frame lets the spawned copy's scripts receive Start and Update before the outline
        // copies are looked up.
        world.Frames(1);

        Component[] controllers = drop.GetComponentsInChildren(typeof(WeaponOutlineController), true);
        // Two controllers are expected: one for the item's own mesh and one for the added cloth.
        Assert.Equal(2, controllers.Length);
        foreach (Component controller in controllers)
        {
            foreach (string name in OutlineCopies)
            {
                Component copy = controller.GetComponentsInChildren(typeof(Transform), true).First(t => t.name == name);
                if (controller.GetComponent(typeof(Renderer)) is SkinnedMeshRenderer skinned)
                {
                    var skinnedCopy = copy.GetComponent(typeof(SkinnedMeshRenderer)) as SkinnedMeshRenderer;
                    Assert.Same(skinned.sharedMesh, skinnedCopy.sharedMesh);
                    Assert.Equal(new[] { drop.transform }, skinnedCopy.bones);
                }
                else
                {
                    // A plain renderer's outline copies must share the MeshFilter's mesh object
                    // itself, not a duplicate of it.
                    Assert.Same((controller.GetComponent(typeof(MeshFilter)) as MeshFilter).sharedMesh, (copy.GetComponent(typeof(MeshFilter)) as MeshFilter).sharedMesh);
                }
            }
        }
    }

    [Fact]
    public void CategoryRulesApplyInTheirOrder()
    {
        // Rows overlap so that the order of the rules decides. SwordAtgeir and Halberd are both
        // TwoHandedWeapon with Polearms, yet they must land in different categories. CrossbowWand
        // must give "Магия" rather than the "Арбалеты" that CrossbowLight gets. BowClaw has the
        // unarmed skill yet must stay a bow.
        var cases = new (string name, ItemType type, SkillType skill, string category)[]
        {
            ("CrossbowWand", ItemType.Bow, SkillType.Crossbows, "Магия"),
            ("BowOfBlood", ItemType.Bow, SkillType.BloodMagic, "Магия"),
            ("CrossbowLight", ItemType.Bow, SkillType.Crossbows, "Арбалеты"),
            ("BowClaw", ItemType.Bow, SkillType.Unarmed, "Луки"),
            ("FistRipper", ItemType.OneHandedWeapon, SkillType.Unarmed, "Двуручные кулаки"),
            ("ClawWolf", ItemType.OneHandedWeapon, SkillType.None, "Кулаки"),
            ("Knuckles", ItemType.TwoHandedWeapon, SkillType.Unarmed, "Двуручные кулаки"),
            ("RipperBlade", ItemType.TwoHandedWeapon, SkillType.None, "Двуручные ножи"),
            ("SwordAtgeir", ItemType.TwoHandedWeapon, SkillType.Polearms, "Двуручные мечи"),
            ("Halberd", ItemType.TwoHandedWeapon, SkillType.Polearms, "Древковое"),
            ("Battleaxe", ItemType.TwoHandedWeapon, SkillType.None, "Двуручные топоры"),
            ("Sledge", ItemType.TwoHandedWeapon, SkillType.Clubs, "Двуручные дубины"),
            ("SwordKnife", ItemType.OneHandedWeapon, SkillType.None, "Одноручные мечи"),
            ("Seax", ItemType.OneHandedWeapon, SkillType.Knives, "Ножи"),
            ("SpearFlint", ItemType.OneHandedWeapon, SkillType.None, "Копья"),
            ("AxeFlint", ItemType.OneHandedWeapon, SkillType.None, "Топоры"),
            ("Mace", ItemType.OneHandedWeapon, SkillType.None, "Дубины"),
            ("Torch", ItemType.OneHandedWeapon, SkillType.None, null),
        };
        GameObject[] prefabs = cases.Select(c => world.Item(c.name, c.type, c.skill, 5)).ToArray();
        world.StartGame(prefabs);

        // A null in the expected list stands for no controller: Controller(p) gives null for the
        // torch, and the ?. turns that into a null category.
        Assert.Equal(cases.Select(c => c.category), prefabs.Select(p => Controller(p)?.WeaponCategory));
    }
}
