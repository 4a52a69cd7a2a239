/*
 * Checks plugin startup. The config file name is verified, and each of the 15 categories must have
 * its own section holding every key. The default blade scale must be written, and the startup
 * message must reach the log. The test then edits the file and restarts to show the file value
 * wins. Finally it starts a game to confirm the axe gets its category.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimWeaponContourMod;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public class StartTests : PluginTest
{
    /// <summary>
    /// Every category section must contain each of these keys at the start of a line.
    /// </summary>
    private static readonly string[] Keys =
    {
        "Blade_Scale", "Hilt_Scale", "OffsetX", "OffsetY", "OffsetZ", "Hilt_HeightThreshold",
        "Color_Level_5_to_7", "Color_Level_8", "Color_Level_9", "Color_Level_10", "Color_Level_11_to_13",
        "Color_Level_14_to_16", "Color_Level_17_to_18", "Color_Level_19_to_20", "Color_Level_25_Plus",
        "Blade_Intensity", "Blade_Alpha", "Hilt_Intensity", "Hilt_Alpha"
    };

    [Fact]
    public void StartBindsEveryCategoryFromItsConfigFileAndPatchesTheScene()
    {
        string text = File.ReadAllText(ConfigPath);
        Assert.EndsWith("talrinia.weaponcontour.cfg", ConfigPath);
        Assert.Equal(15, WeaponContourPlugin.CategoryConfigs.Count);
        foreach (string category in WeaponContourPlugin.CategoryConfigs.Keys)
        {
            // Skips past the "[category]" header (name plus two brackets) and cuts at the next
            // line starting with "[", leaving just that section.
            string section = text.Substring(text.IndexOf("[" + category + "]") + category.Length + 2).Split("\n[")[0];
            Assert.All(Keys, key => Assert.Contains("\n" + key + " = ", section));
        }
        Assert.Contains("Blade_Scale = 1.001\n", text);
        Assert.Contains("Мод контура оружия", log.ToString());

        // A value edited in the file wins over the default at the next start.
        File.WriteAllText(ConfigPath, text.Replace("Blade_Scale = 1.001\n", "Blade_Scale = 1.5\n"));
        StartPlugin();
        Assert.Equal(1.5f, ((ConfigEntry<float>)WeaponContourPlugin.CategoryConfigs["Топоры"].BladeScale).Value);
        // This category's default is 0.9991, not 1.001, so the replace left it unchanged.
        Assert.Equal(0.9991f, ((ConfigEntry<float>)WeaponContourPlugin.CategoryConfigs["Двуручные топоры"].BladeScale).Value);

        GameObject axe = world.Item("AxeBronze", ItemType.OneHandedWeapon, SkillType.Axes, 5);
        world.StartGame(axe);
        // The controller attached to the axe reports its category, showing the game start was
        // patched.
        Assert.Equal("Топоры", Controller(axe).WeaponCategory);
    }
}
