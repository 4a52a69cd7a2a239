/*
 * Checks plugin startup. The config file name is verified, along with a section that sets
 * LockConfiguration to true. Each of the 15 category sections must hold its seven outline keys,
 * and the default thickness must be written. The test then edits the file and restarts to show the
 * file value wins. It starts a game to confirm the bow is classified into its category.
 */
using System.IO;
using UnityEngine;
using ValheimWeaponContourMod;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public class StartTests : PluginTest
{
    [Fact]
    public void StartBindsEveryCategoryFromItsConfigFileAndPatchesTheScene()
    {
        string text = File.ReadAllText(ConfigPath);
        Assert.EndsWith("com.yourname.weaponcontour.cfg", ConfigPath);
        Assert.Contains("[Служебные]", text);
        Assert.Contains("LockConfiguration = true", text);
        Assert.Equal(15, WeaponContourPlugin.CategoryConfigs.Count);
        foreach (string category in WeaponContourPlugin.CategoryConfigs.Keys)
        {
            // Skips past the "[category]" header (name plus two brackets) and cuts at the next
            // line starting with "[".
            string section = text.Substring(text.IndexOf("[" + category + "]") + category.Length + 2).Split("\n[")[0];
            foreach (string key in new[] { "Thickness", "Intensity", "WaveSpeed", "MaxAlpha", "OffsetX", "OffsetY", "OffsetZ" })
            {
                Assert.Contains("\n" + key + " = ", section);
            }
        }
        Assert.Contains("Thickness = 0.997\n", text);
        Assert.Contains("2.8.5", log.ToString());

        // A value edited in the file wins over the default at the next start.
        File.WriteAllText(ConfigPath, text.Replace("Thickness = 0.997\n", "Thickness = 1.25\n"));
        // Replace changed every "Thickness = 0.997" line, so the bows read the edited 1.25.
        StartPlugin();
        Assert.Equal(1.25f, WeaponContourPlugin.CategoryConfigs["Луки"].OutlineThickness);
        // The crossbows' default is 0.998, so the replace left them unchanged.
        Assert.Equal(0.998f, WeaponContourPlugin.CategoryConfigs["Арбалеты"].OutlineThickness);

        GameObject bow = world.Item("BowHunter", ItemType.Bow, SkillType.Bows, 5);
        world.StartGame(bow);
        // The controller on the bow reports its category after the game starts.
        Assert.Equal("Луки", Controller(bow).WeaponCategory);
    }
}
