/*
 * Checks the JSON files the plugin exports by driving a simulated world with text commands and
 * then reading what was written to the editor folder. Each test starts from Fresh, turns on one of
 * the plugin's config flags and runs a script through Do, with commands such as "equip", "up",
 * "jump" and "wait" followed by seconds. A flag that turns itself back off marks an export that is
 * done, and one that stays on marks an export still waiting for a better moment. Mark is called
 * before the script, and the log() function it returns gives the log text that the assertions
 * search.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Skysail;
using Xunit;
using static Tests.World;

namespace Tests;

public class ExportTests
{
    static JsonElement Read(string file) => JsonDocument.Parse(File.ReadAllText(Editor(file))).RootElement;

    [Fact]
    public void CapesJsonHoldsEveryVanillaCapeWithItsTexture()
    {
        var h = H;
        var capes = Read("capes.json");
        var names = capes.EnumerateObject().Select(p => p.Name).ToList();
        Assert.Equal(8, names.Count);
        Assert.DoesNotContain(names, n => n.StartsWith("Skysail_"));
        Assert.Equal("Wolf fur cape", capes.GetProperty("CapeWolf").GetProperty("name").GetString());
        // The 1024 pixel wide texture comes out 512 wide (the PNG header holds the width).
        var png = Convert.FromBase64String(capes.GetProperty("CapeOdin").GetProperty("tex").GetString());
        // A PNG file starts with an 8-byte signature, then the IHDR chunk's 4-byte length and
        // 4-byte type, so bytes 16 to 19 hold the width as a big-endian number: 512 reads as 0, 0,
        // 2, 0.
        Assert.Equal(512, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
    }

    [Fact]
    public void CharacterAndCapesAfterStandingStill()
    {
        var h = Fresh();
        Do("equip Skysail_WolfPelt");
        Plugin.ExportPlayer.Value = true;
        Do("wait 3.5");
        Assert.False(Plugin.ExportPlayer.Value);
        // The flag's reset must also reach the saved config file, so the export does not run again
        // on the next start.
        Assert.Contains("ExportCharacterAndCapes = false", File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "dalvolin.Skysail.cfg")));
        var p = Read("player.json");
        Assert.Equal("Player", p.GetProperty("name").GetString());
        var bones = p.GetProperty("bones").EnumerateArray().ToList();
        var hips = bones.FindIndex(b => b.GetProperty("n").GetString() == "Hips");
        // Each bone's "p" is its parent's index in the same bones array, so Spine must point back
        // at Hips.
        Assert.Equal(hips, bones.Single(b => b.GetProperty("n").GetString() == "Spine").GetProperty("p").GetInt32());
        var body = p.GetProperty("parts").EnumerateArray().First(x => x.GetProperty("name").GetString() == "body");
        // Three numbers in "v" and one entry in "b" for each of the body's 32 vertices.
        Assert.Equal(32 * 3, body.GetProperty("v").GetArrayLength());
        Assert.Equal(32, body.GetProperty("b").GetArrayLength());
        Assert.True(body.TryGetProperty("tex", out _) && body.TryGetProperty("col", out _));
        var capes = p.GetProperty("capes").EnumerateArray().ToList();
        Assert.Equal(8, capes.Count);
        Assert.All(capes, c => Assert.True(c.GetProperty("parts")[0].GetProperty("cloth").GetBoolean()));
        var hash = typeof(VisEquipment).GetField("m_currentShoulderItemHash", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // The private field is read by reflection, and it must hold the stable hash of the
        // equipped item's name.
        Assert.Equal("Skysail_WolfPelt".GetStableHashCode(), hash.GetValue(h.Local.GetComponent<VisEquipment>()));
    }

    [Fact]
    public void FallPoseInALongFallBeforeLandingInAShortOneAndNotWhileGliding()
    {
        Fresh();
        Plugin.ExportFall.Value = true;
        try
        {
            // A 10-unit drop is exported 1 s into the fall, while a 2-unit drop ends sooner, so
            // its pose is taken just before landing, and the log names which case was hit.
            foreach (var (fall, when) in new[] { ("up 10\nwait 1.2", "1 s into the fall"), ("up 2\nwait 1", "just before landing") })
            {
                Fresh();
                File.Delete(Editor("fall.json"));
                var log = Mark();
                Do(fall);
                Assert.Contains("(" + when + ")", log());
                Assert.True(Read("fall.json").GetProperty("bones").GetArrayLength() > 5);
            }
            Fresh();
            File.Delete(Editor("fall.json"));
            // With the cape on, a second jump in the air starts a glide, and no fall pose may be
            // exported during it.
            Do("equip Skysail_WolfPelt\nup 30\njump\nwait 2\njump\nwait 4");
            Assert.False(File.Exists(Editor("fall.json")));
        }
        finally { Plugin.ExportFall.Value = false; }
    }

    [Fact]
    public void PosesOfEveryEmoteUnlessYouMove()
    {
        Fresh();
        Plugin.ExportPoses.Value = true;
        Do("wait 14");
        Assert.False(Plugin.ExportPoses.Value);
        var poses = Read("poses.json").GetProperty("poses").EnumerateArray().Select(x => x.GetProperty("name").GetString());
        Assert.Equal(new[] { "stand", "Wave 0.5s", "Wave 1.0s", "Wave 1.6s", "Cheer 0.5s", "Cheer 1.0s", "Cheer 1.6s", "Sit", "Dance" }, poses);

        File.Delete(Editor("poses.json"));
        var log = Mark();
        Plugin.ExportPoses.Value = true;
        // Moving during the export discards it, so the flag stays on and has to be cleared by hand
        // to keep later tests unaffected.
        Do("wait 3.5\nup 2\nwait 3");
        Assert.Contains("you moved, the poses were not saved", log());
        Assert.True(Plugin.ExportPoses.Value);
        Assert.False(File.Exists(Editor("poses.json")));
        Plugin.ExportPoses.Value = false;
    }

    [Fact]
    public void RecordsTheNextLongEnoughGlide()
    {
        Fresh();
        Plugin.RecordGlide.Value = true;
        var log = Mark();
        // The first glide ends too soon to be recorded, so the flag stays on until the longer
        // second one.
        Do("equip Skysail_WolfPelt\nup 30\njump\nwait 0.4\njump\nwait 4");
        Assert.Contains("the glide was too short", log());
        Assert.True(Plugin.RecordGlide.Value);
        Do("up 30\njump\nwait 5");
        Assert.False(Plugin.RecordGlide.Value);
        var rec = Read("glide_rec.json");
        Assert.Equal((3, 45), (rec.GetProperty("tier").GetInt32(), rec.GetProperty("tilt").GetInt32()));
        Assert.InRange(rec.GetProperty("frames").GetArrayLength(), 110, 125);
        var cape = rec.GetProperty("cape")[0];
        // The cape mesh has 12 vertices of three numbers each, and every frame's "cm" keeps that
        // same size.
        Assert.Equal(12 * 3, cape.GetProperty("mv").GetArrayLength());
        Assert.True(cape.TryGetProperty("tex", out _));
        Assert.Equal(12 * 3, rec.GetProperty("frames")[0].GetProperty("cm")[0].GetArrayLength());
    }
}
