/*
 * Checks the single "NeonOutline" copy on a dropped bow. The copy exists from the start but stays
 * inactive below quality 5. From quality 5 it shows scaled and coloured by its quality band. Its
 * colour pulses over time when WaveSpeed is non-zero. It is written to every colour property the
 * material has, hides with its renderer and is rebuilt if destroyed. Settings here are plain
 * fields assigned directly. Changes to them take effect after one frame, while quality changes
 * need several frames.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimWeaponContourMod;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public class GroundOutlineTests : PluginTest
{
    private readonly WeaponConfigSettings _bows;
    private readonly GameObject _prefab;

    public GroundOutlineTests()
    {
        // Quality 4 keeps the outline hidden until a test raises it.
        _prefab = world.Item("BowHunter", ItemType.Bow, SkillType.Bows, 4);
        _bows = WeaponContourPlugin.CategoryConfigs["Луки"];
        // A zero wave speed stops the pulse, so exact colours can be asserted.
        _bows.WaveSpeed = 0f;
    }

    private GameObject Drop()
    {
        world.StartGame(_prefab);
        GameObject drop = world.Spawn(_prefab);
        world.Frames(1);
        return drop;
    }

    [Fact]
    public void GroundItemShowsItsOutlineFromQualityFiveScaledAndColouredByItsBand()
    {
        GameObject drop = Drop();
        // Unlike the blade and hilt copies, this outline already exists below quality 5 but is
        // inactive.
        Assert.False(Copy(drop, "NeonOutline").activeSelf);

        SetQuality(drop, 5);
        // Six frames are enough for the quality change to take effect.
        world.Frames(6);
        GameObject outline = Copy(drop, "NeonOutline");
        Assert.True(outline.activeSelf);
        // 0.997 is the default thickness written to the config.
        Assert.Equal(Vector3.one * 0.997f, outline.transform.localScale);
        // The first band's (0, 0.4, 1) times default intensity 0.7 gives (0, 0.28, 0.7), with
        // default alpha 0.15.
        AssertColour(new Color(0f, 0.4f * 0.7f, 0.7f, 0.15f), ColourOf(outline));
        // The outline has its own material, not the drop's.
        Assert.NotSame(RendererOf(drop).sharedMaterial, MaterialOf(outline));
    }

    [Fact]
    public void ColourFollowsTheQualityBandAndPulsesWithWaveSpeed()
    {
        // Intensity 1 and base alpha 0.5 make each expected colour the band's raw primary with
        // alpha 0.5.
        _bows.NeonIntensity = 1f;
        _bows.BaseAlpha = 0.5f;
        GameObject drop = Drop();
        // Band edges: quality 7 is still the first band, 8 to 10 the second, 11 to 13 the third,
        // and 14 starts the fourth.
        var bands = new (int quality, Color primary)[]
        {
            (7, new Color(0f, 0.4f, 1f, 0.5f)), (8, new Color(0f, 0.85f, 1f, 0.5f)), (10, new Color(0f, 0.85f, 1f, 0.5f)),
            (11, new Color(1f, 0f, 0.55f, 0.5f)), (13, new Color(1f, 0f, 0.55f, 0.5f)), (14, new Color(1f, 0.35f, 0f, 0.5f)),
        };
        foreach ((int quality, Color primary) in bands)
        {
            SetQuality(drop, quality);
            world.Frames(6);
            AssertColour(primary, ColourOf(Copy(drop, "NeonOutline")));
        }

        // Intensity scales the colour but not its transparency.
        _bows.NeonIntensity = 0f;
        // Zero intensity zeroes RGB but keeps alpha 0.5.
        world.Frames(1);
        AssertColour(new Color(0f, 0f, 0f, 0.5f), ColourOf(Copy(drop, "NeonOutline")));

        // With a wave speed the colour moves, and the alpha stays between 40% and 100% of MaxAlpha.
        _bows.NeonIntensity = 1f;
        _bows.WaveSpeed = 0.2f;
        var colours = new List<Color>();
        for (int i = 0; i < 30; i++)
        {
            world.Frames(1);
            colours.Add(ColourOf(Copy(drop, "NeonOutline")));
        }
        // More than 20 distinct colours over 30 frames shows the colour changes nearly every
        // frame.
        Assert.True(colours.Distinct().Count() > 20);
        // With alpha 0.5 the range is 0.2 to 0.5, with a 1e-4 tolerance for float error.
        Assert.All(colours, c => Assert.InRange(c.a, 0.2f - 1e-4f, 0.5f + 1e-4f));
    }

    [Fact]
    public void ColourIsWrittenToEachColourPropertyTheMaterialHas()
    {
        // The material offers only these two colour properties.
        RendererOf(_prefab).sharedMaterial = new Material("_EmissionColor", "_MainColor");
        SetQuality(_prefab, 6);
        GameObject outline = Copy(Drop(), "NeonOutline");

        Color expected = new Color(0f, 0.4f * 0.7f, 0.7f, 0.15f);
        AssertColour(expected, ColourOf(outline, "_EmissionColor"));
        AssertColour(expected, ColourOf(outline, "_MainColor"));
        // _Color is absent from this material, so reading it gives the default colour.
        Assert.Equal(default(Color), ColourOf(outline, "_Color"));
    }

    [Fact]
    public void OutlineHidesWhileItsRendererIsDisabledAndIsRebuiltAfterBeingDestroyed()
    {
        SetQuality(_prefab, 6);
        GameObject drop = Drop();
        Assert.True(Copy(drop, "NeonOutline").activeSelf);

        RendererOf(drop).enabled = false;
        world.Frames(1);
        Assert.False(Copy(drop, "NeonOutline").activeSelf);

        RendererOf(drop).enabled = true;
        // The outline is destroyed while the renderer is enabled again, and one frame is enough to
        // rebuild it.
        Object.Destroy(Copy(drop, "NeonOutline"));
        world.Frames(1);
        GameObject rebuilt = Copy(drop, "NeonOutline");
        Assert.True(rebuilt.activeSelf);
        AssertColour(new Color(0f, 0.4f * 0.7f, 0.7f, 0.15f), ColourOf(rebuilt));
    }
}
