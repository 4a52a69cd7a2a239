/*
 * Checks the "NeonOutline" on weapons held by characters. The sword category runs with no wave and
 * intensity 1, so the expected colours are the band primaries at the default alpha 0.15. For the
 * local player, quality comes from the right-hand item, else the left. A renderer whose name marks
 * it as a shield reads the left hand directly. For another character, quality comes from values
 * set on its ZDO. The outline must follow the held renderer at an offset taken in the weapon's own
 * rotation.
 */
using UnityEngine;
using ValheimWeaponContourMod;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public class HeldWeaponTests : PluginTest
{
    /// <summary>
    /// Band colours are named after each band's lowest quality and use the default alpha 0.15.
    /// </summary>
    private static readonly Color Band5 = new Color(0f, 0.4f, 1f, 0.15f);
    private static readonly Color Band8 = new Color(0f, 0.85f, 1f, 0.15f);
    private static readonly Color Band11 = new Color(1f, 0f, 0.55f, 0.15f);
    private static readonly Color Band14 = new Color(1f, 0.35f, 0f, 0.15f);

    private readonly GameObject _sword;
    private readonly GameObject _shieldBreaker;
    private readonly GameObject _shield;

    public HeldWeaponTests()
    {
        WeaponConfigSettings swords = WeaponContourPlugin.CategoryConfigs["Одноручные мечи"];
        swords.WaveSpeed = 0f;
        swords.NeonIntensity = 1f;
        _sword = world.Item("SwordIron", ItemType.OneHandedWeapon, SkillType.Swords, 6);
        _shieldBreaker = world.Item("ShieldbreakerSword", ItemType.OneHandedWeapon, SkillType.Swords, 12);
        _shield = world.Item("ShieldWood", ItemType.Shield, SkillType.None, 9);
        // All three prefabs are registered in one game start, so tests can equip any of them.
        world.StartGame(_sword, _shieldBreaker, _shield);
    }

    /// <summary>
    /// Gets the item data that EquipItem and UnequipItem take.
    /// </summary>
    private static ItemDrop.ItemData Item(GameObject prefab) => (prefab.GetComponent(typeof(ItemDrop)) as ItemDrop).m_itemData;

    // The outline's colour after the next quality poll, or null while it is hidden.
    private Color? Outline(GameObject held)
    {
        world.Frames(6);
        GameObject outline = Copy(held, "NeonOutline");
        return outline.activeSelf ? ColourOf(outline) : (Color?)null;
    }

    [Fact]
    public void LocalPlayersWeaponOutlineFollowsItsRendererMovedByTheOffset()
    {
        WeaponConfigSettings swords = WeaponContourPlugin.CategoryConfigs["Одноручные мечи"];
        swords.OffsetX = 0.1f;
        swords.OffsetY = 0.2f;
        swords.OffsetZ = 0.3f;
        Humanoid player = world.Character("Player", true);
        player.transform.position = new Vector3(5f, 0f, 0f);
        // This rotation turns the player 90 degrees about Y, so a wrongly applied offset would
        // show up on the other axes.
        player.transform.rotation = new Quaternion(0f, 0.7071068f, 0f, 0.7071068f);
        GameObject held = world.Equip(player, _sword);
        held.transform.localPosition = new Vector3(0.5f, 1f, 0f);

        AssertColour(Band5, Outline(held).Value);
        Transform outline = Copy(held, "NeonOutline").transform;
        // The offset is applied in the weapon's rotated frame and added to its world position.
        Assert.Equal(held.transform.position + held.transform.rotation * new Vector3(0.1f, 0.2f, 0.3f), outline.position);
        // Rotations are compared by their effect on a vector, so equivalent quaternions with
        // opposite signs still match.
        Assert.Equal(held.transform.rotation * Vector3.one, outline.rotation * Vector3.one);

        // After the weapon moves, the outline follows within a few frames, without any quality
        // change.
        held.transform.localPosition = new Vector3(0f, 2f, 0f);
        world.Frames(3);
        Assert.Equal(held.transform.position + held.transform.rotation * new Vector3(0.1f, 0.2f, 0.3f), outline.position);
    }

    [Fact]
    public void LocalPlayersQualityComesFromTheRightHandElseTheLeftHand()
    {
        Humanoid player = world.Character("Player", true);
        GameObject held = world.Equip(player, _sword);
        // The sword is quality 6 and the shield 9, so the two hands give different bands.
        player.EquipItem(Item(_shield));
        AssertColour(Band5, Outline(held).Value);

        // The sword object stays in the scene, and with the right hand empty it reads the shield's
        // quality 9.
        player.UnequipItem(Item(_sword));
        AssertColour(Band8, Outline(held).Value);

        // A renderer named after a shield reads the left hand even with a weapon in the right.
        GameObject shieldNamed = world.Equip(player, _shieldBreaker);
        AssertColour(Band8, Outline(shieldNamed).Value);
        AssertColour(Band11, Outline(held).Value);

        // With both hands empty neither quality reaches 5, so the outline hides.
        player.UnequipItem(Item(_shieldBreaker));
        player.UnequipItem(Item(_shield));
        Assert.Null(Outline(held));
    }

    [Fact]
    public void AnotherCharactersQualityComesFromItsZdo()
    {
        Humanoid other = world.Character("OtherPlayer", false);
        ZDO zdo = (other.GetComponent(typeof(ZNetView)) as ZNetView).GetZDO();
        GameObject held = world.Equip(other, _sword);
        GameObject shieldNamed = world.Equip(other, _shieldBreaker);
        // With no values on the ZDO, the quality stays below 5 and no outline shows.
        Assert.Null(Outline(held));

        // A general "quality" value applies to every held renderer when no per-hand values exist,
        // so 15 gives the fourth band.
        zdo.Set("quality", 15);
        AssertColour(Band14, Outline(held).Value);

        // Per-hand values override the general one: the sword reads 12 from the right hand, and
        // the shield-named one reads 9 from the left.
        zdo.Set("RightItemQuality", 12);
        zdo.Set("LeftItemQuality", 9);
        AssertColour(Band11, Outline(held).Value);
        AssertColour(Band8, Outline(shieldNamed).Value);
    }
}
