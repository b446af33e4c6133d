/*
 * Checks start-up: the load line in the log, the written config file with its four sections and
 * sixteen distinct keys, MinHeight clamped from the file, and DetailedLog letting debug lines into
 * the log.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Tests.World;

namespace Tests;

public class LoadingTests
{
    [Fact]
    public void LoadsWritesEverySettingAndKeepsValuesInRange()
    {
        var h = H;
        Assert.Contains("[Info   :  Skysail] Skysail 0.1.0 loaded", Log.ToString());
        var cfg = File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "dalvolin.Skysail.cfg"));
        foreach (var section in new[] { "[1 - General]", "[2 - Look]", "[3 - Cape]", "[9 - Debug]" }) Assert.Contains(section, cfg);
        // Matches a "## " description line, any further "#" lines, then "key = value". Group 2 is
        // the key.
        var keys = Regex.Matches(cfg, @"## (.+)\n(?:#.*\n)*(\w+) = (\S+)").Select(m => m.Groups[2].Value).ToList();
        Assert.Equal(16, keys.Distinct().Count());
        // MinHeight = 50 in the file was read as the end of its range.
        Assert.Equal(20f, MinHeightRead);
        // DetailedLog = true lets Plugin.Debug through.
        Assert.Contains("[items] built Skysail_DeerHide from CapeDeerHide", Log.ToString());
    }
}
