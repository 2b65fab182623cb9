/*
 * Checks the configuration file on disk: that it is written with BepInEx sections and comments,
 * that an edit to the file is read back and passed on to the rules, and that a legacy file is
 * copied only when the current one is absent.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using FennoTia.Core;
using FennoTia.Rules;
using Xunit;

namespace Icewindheim.Tests;

public class CoreConfigTests
{
    [Fact]
    public void ConfigFile_IsWrittenInBepInExFormat_AndReadBackAfterAnEdit()
    {
        CoreHost.Ensure();
        string path = Path.Combine(Paths.ConfigPath, "telrivik.icewindheim.cfg");
        Assert.Equal(path, TWConfig.File.ConfigFilePath);
        string text = File.ReadAllText(path);
        Assert.Contains("[Core]", text);
        Assert.Contains("## Highest character level.", text);
        int max = CoreConfig.MaxLevel.Value;
        Assert.Matches(@"(?m)^MaxLevel = " + max + @"\r?$", text);

        // The file is edited on disk and reloaded. The value is put back in finally so that other
        // tests see the original.
        File.WriteAllText(path, Regex.Replace(text, @"(?m)^MaxLevel = \d+", "MaxLevel = 3"));
        try
        {
            TWConfig.File.Reload();
            Assert.Equal(3, CoreConfig.MaxLevel.Value);
            // The change reaches the rules through CoreConfig.Apply.
            Assert.Equal(3, RulesParams.MaxLevel);
        }
        finally
        {
            CoreConfig.MaxLevel.Value = max;
        }
    }

    [Fact]
    public void LegacyConfig_IsCopiedWhenTheNewFileIsAbsent_AndNotWhenPresent()
    {
        CoreHost.Ensure();
        // At the start the new file was absent: the legacy file was copied and its value reached the bound entry.
        Assert.True(CoreHost.LegacyCopied);
        Assert.Equal(0.2f, CoreConfig.TraderDiscountLimit.Value);

        string current = Path.Combine(Paths.ConfigPath, ConfigFileMigration.FileName);
        string before = File.ReadAllText(current);
        string legacy = File.ReadAllText(Path.Combine(Paths.ConfigPath, ConfigFileMigration.LegacyFileName));
        Assert.NotEqual(legacy, before);
        // With the current file present, copying returns false and leaves its text unchanged.
        Assert.False(ConfigFileMigration.CopyLegacy(Paths.ConfigPath));
        Assert.Equal(before, File.ReadAllText(current));
    }
}
