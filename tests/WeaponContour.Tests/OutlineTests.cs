/*
 * Checks the blade and hilt outline copies that the plugin adds to an axe. The copies appear only
 * from quality 5 and each gets its own transparent material. Their colour comes from the axe
 * category's quality band, and they are destroyed again below quality 5. Each test builds the axe
 * prefab, starts the game, spawns or equips the item, and then advances frames with world.Frames
 * so the plugin's per-frame work runs. Quality changes go through Quality, which waits long enough
 * for the plugin to notice the new value.
 */
using BepInEx.Configuration;
using UnityEngine;
using ValheimWeaponContourMod;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public class OutlineTests : PluginTest
{
    /// <summary>
    /// Settings of the "Топоры" category, which the tests read for expected colours and edit
    /// through their ConfigEntry casts.
    /// </summary>
    private readonly WeaponConfigSettings _axes;
    private readonly GameObject _prefab;

    public OutlineTests()
    {
        _axes = WeaponContourPlugin.CategoryConfigs["Топоры"];
        // The prefab starts at quality 4, one below the threshold, so a fresh drop has no copies
        // until a test raises its quality.
        _prefab = world.Item("AxeBronze", ItemType.OneHandedWeapon, SkillType.Axes, 4);
    }

    /// <summary>
    /// Starts a game with only this prefab, spawns an instance and runs one frame, so the plugin
    /// has set up its copies before the test inspects them.
    /// </summary>
    private GameObject Drop()
    {
        world.StartGame(_prefab);
        GameObject drop = world.Spawn(_prefab);
        world.Frames(1);
        return drop;
    }

    // Sets the quality and waits for the next poll.
    private void Quality(GameObject drop, int quality)
    {
        SetQuality(drop, quality);
        world.Frames(11);
    }

    /// <summary>
    /// The parse result is ignored, so expected colours rely on the entry holding a parsable colour
    /// string.
    /// </summary>
    private static Color Parsed(object colourEntry)
    {
        ColorUtility.TryParseHtmlString(((ConfigEntry<string>)colourEntry).Value, out Color colour);
        return colour;
    }

    /// <summary>
    /// Expected copy colour: RGB multiplied by the intensity and alpha replaced, e.g. a 0.3 channel
    /// at intensity 10 becomes 3.0.
    /// </summary>
    private static Color Scaled(Color colour, float intensity, float alpha) => new Color(colour.r * intensity, colour.g * intensity, colour.b * intensity, alpha);

    [Fact]
    public void BladeAndHiltCopiesShowFromQualityFiveWithTransparentCopiesOfTheMaterial()
    {
        // The base material gets _ALPHATEST_ON and fills two slots, so the test can check that
        // copies clear the keyword and put one material in every slot.
        Material baseMaterial = RendererOf(_prefab).sharedMaterial;
        baseMaterial.EnableKeyword("_ALPHATEST_ON");
        RendererOf(_prefab).sharedMaterials = new[] { baseMaterial, baseMaterial };
        GameObject drop = Drop();
        // At quality 4 the blade copy does not exist at all.
        Assert.Null(Copy(drop, "Outline_Blade"));

        Quality(drop, 5);
        GameObject blade = Copy(drop, "Outline_Blade");
        GameObject hilt = Copy(drop, "Outline_Hilt");
        Assert.True(blade.activeSelf && hilt.activeSelf);
        foreach (GameObject copy in new[] { blade, hilt })
        {
            Material material = MaterialOf(copy);
            // Each copy has its own material rather than the base one, so the transparency changes
            // below cannot touch the item itself.
            Assert.NotSame(baseMaterial, material);
            Assert.All((copy.GetComponent(typeof(Renderer)) as Renderer).sharedMaterials, m => Assert.Same(material, m));
            // The mode, blend, z-write and queue values are compared as plain numbers, as the
            // plugin writes them.
            Assert.Equal(3f, material.GetFloat("_Mode"));
            Assert.Equal(new[] { 5, 10, 0 }, new[] { material.GetInt("_SrcBlend"), material.GetInt("_DstBlend"), material.GetInt("_ZWrite") });
            Assert.True(material.IsKeywordEnabled("_ALPHABLEND_ON") && !material.IsKeywordEnabled("_ALPHATEST_ON"));
            Assert.Equal(3000, material.renderQueue);
            // Both copies are shifted by -0.01 on local X and Y.
            Assert.Equal(new Vector3(-0.01f, -0.01f, 0f), copy.transform.localPosition);
        }
        // The base material keeps queue 2000, so only the copies' materials were changed.
        Assert.Equal(2000, baseMaterial.renderQueue);
        // Default scales: blade 1.001 and hilt 1.003, so the hilt copy sits slightly larger.
        Assert.Equal(Vector3.one * 1.001f, blade.transform.localScale);
        Assert.Equal(Vector3.one * 1.003f, hilt.transform.localScale);
        // With default settings the blade colour uses intensity 10 and the hilt intensity 1, both
        // at alpha 0.5.
        Color indigo = Parsed(_axes.ColorLvl5to7);
        AssertColour(Scaled(indigo, 10f, 0.5f), ColourOf(blade));
        AssertColour(Scaled(indigo, 1f, 0.5f), ColourOf(hilt));
        // The two copies get ranges that meet at 0.22: the blade covers 0 to 0.22 and the hilt
        // 0.22 to 1 in the last two components.
        Assert.Equal(new Vector4(1f, 1f, 0f, 0.22f), MaterialOf(blade).GetVector("_TexToTexSpace"));
        Assert.Equal(new Vector4(1f, 1f, 0.22f, 1f), MaterialOf(hilt).GetVector("_TexToTexSpace"));
    }

    [Fact]
    public void EachQualityLevelTakesItsColourAndAColourThatDoesNotParseGivesCyan()
    {
        ((ConfigEntry<float>)_axes.BladeIntensity).Value = 1f;
        ((ConfigEntry<string>)_axes.ColorLvl9).Value = "not a colour";
        // Blade intensity is set to 1 above, so each expected colour is the parsed entry with
        // alpha 0.5, and the level 9 entry no longer parses.
        GameObject drop = Drop();
        // Both ends of every band are checked, and quality 21 already takes the ColorLvl25Plus
        // entry.
        var levels = new (int quality, object colour)[]
        {
            (5, _axes.ColorLvl5to7), (7, _axes.ColorLvl5to7), (8, _axes.ColorLvl8), (10, _axes.ColorLvl10),
            (11, _axes.ColorLvl11to13), (13, _axes.ColorLvl11to13), (14, _axes.ColorLvl14to16), (16, _axes.ColorLvl14to16),
            (17, _axes.ColorLvl17to18), (18, _axes.ColorLvl17to18), (19, _axes.ColorLvl19to20), (20, _axes.ColorLvl19to20),
            (21, _axes.ColorLvl25Plus),
        };
        foreach ((int quality, object colour) in levels)
        {
            Quality(drop, quality);
            AssertColour(Scaled(Parsed(colour), 1f, 0.5f), ColourOf(Copy(drop, "Outline_Blade")));
        }

        // Quality 9 comes last because its entry was made unparsable, which falls back to cyan.
        Quality(drop, 9);
        AssertColour(Scaled(Color.cyan, 1f, 0.5f), ColourOf(Copy(drop, "Outline_Blade")));
    }

    [Fact]
    public void SettingsAreAppliedAgainOnlyWhenSomethingChanged()
    {
        // Quality is set on the prefab before spawning, so the copies exist right after Drop.
        SetQuality(_prefab, 6);
        GameObject drop = Drop();
        Material blade = MaterialOf(Copy(drop, "Outline_Blade"));
        Color applied = blade.GetColor(Shader.PropertyToID("_Color"));

        // A colour written directly survives three frames, so the plugin does not reapply settings
        // on frames where nothing changed.
        blade.SetColor(Shader.PropertyToID("_Color"), Color.cyan);
        world.Frames(3);
        Assert.Equal(Color.cyan, blade.GetColor(Shader.PropertyToID("_Color")));

        ((ConfigEntry<float>)_axes.BladeScale).Value = 1.2f;
        // A change to any setting, here the blade scale, makes the next frame reapply everything:
        // the overwritten colour is restored and the scale becomes 1.2.
        world.Frames(1);
        Assert.Equal(applied, blade.GetColor(Shader.PropertyToID("_Color")));
        Assert.Equal(Vector3.one * 1.2f, Copy(drop, "Outline_Blade").transform.localScale);
    }

    [Fact]
    public void CopiesHideWithTheRendererAndAreDestroyedBelowQualityFiveUntilItComesBack()
    {
        SetQuality(_prefab, 6);
        GameObject drop = Drop();
        // Disabling the base renderer deactivates both copies within one frame, without waiting
        // for a quality poll.
        RendererOf(drop).enabled = false;
        world.Frames(1);
        Assert.False(Copy(drop, "Outline_Blade").activeSelf || Copy(drop, "Outline_Hilt").activeSelf);

        RendererOf(drop).enabled = true;
        world.Frames(1);
        GameObject blade = Copy(drop, "Outline_Blade");
        Material material = MaterialOf(blade);
        Assert.True(blade.activeSelf && Copy(drop, "Outline_Hilt").activeSelf);

        // Below quality 5 the copies and their material are destroyed, so Unity's null comparison
        // holds for the old references.
        Quality(drop, 4);
        Assert.True(blade == null && material == null && Copy(drop, "Outline_Hilt") == null);

        // Raising quality back to 5 builds new copies with the default band colour and intensity.
        Quality(drop, 5);
        Assert.True(Copy(drop, "Outline_Blade").activeSelf && Copy(drop, "Outline_Hilt").activeSelf);
        AssertColour(Scaled(Parsed(_axes.ColorLvl5to7), 10f, 0.5f), ColourOf(Copy(drop, "Outline_Blade")));
    }

    [Fact]
    public void ABaseRendererWithoutMaterialGivesCopiesWithoutOutlineMaterial()
    {
        // An empty material array on the base renderer still yields an active copy, with no
        // material to replace.
        RendererOf(_prefab).sharedMaterials = new Material[0];
        SetQuality(_prefab, 6);
        GameObject blade = Copy(Drop(), "Outline_Blade");
        Assert.True(blade.activeSelf);
        Assert.Empty((blade.GetComponent(typeof(Renderer)) as Renderer).sharedMaterials);
    }

    [Fact]
    public void HeldWeaponQualityComesFromTheLocalPlayersRightHandElseItsLeftHand()
    {
        // The shield is at quality 9 and the axe at 6, so each hand leads to a different colour
        // entry.
        GameObject shield = world.Item("ShieldWood", ItemType.Shield, SkillType.None, 9);
        SetQuality(_prefab, 6);
        world.StartGame(_prefab, shield);
        Humanoid player = world.Character("Player", true);
        GameObject held = world.Equip(player, _prefab);
        player.EquipItem((shield.GetComponent(typeof(ItemDrop)) as ItemDrop).m_itemData);
        world.Frames(1);
        // The axe in the right hand has quality 6, which falls in the 5 to 7 band.
        AssertColour(Scaled(Parsed(_axes.ColorLvl5to7), 10f, 0.5f), ColourOf(Copy(held, "Outline_Blade")));

        // With the axe unequipped the held object still gets outlined, now with the left-hand
        // shield's quality 9.
        player.UnequipItem((_prefab.GetComponent(typeof(ItemDrop)) as ItemDrop).m_itemData);
        world.Frames(11);
        AssertColour(Scaled(Parsed(_axes.ColorLvl9), 10f, 0.5f), ColourOf(Copy(held, "Outline_Blade")));

        // With both hands empty the quality drops below 5, so the copies are removed.
        player.UnequipItem((shield.GetComponent(typeof(ItemDrop)) as ItemDrop).m_itemData);
        world.Frames(11);
        Assert.Null(Copy(held, "Outline_Blade"));

        // Any other owner means quality 1: no copies.
        Humanoid other = world.Character("OtherPlayer", false);
        GameObject otherHeld = world.Equip(other, _prefab);
        world.Frames(11);
        Assert.Null(Copy(otherHeld, "Outline_Blade"));
    }
}
