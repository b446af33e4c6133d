using System;
using System.IO;
using Example;
using Skysail;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The plug-in loaded once for the run, as the example loads it, in a fresh folder whose
/// settings file asks for MinHeight = 50 and DetailedLog = true; the console is kept in Log.
/// </summary>
public static class World
{
    public static readonly StringWriter Log = new StringWriter();
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "skysail-tests-" + Environment.ProcessId);
    public static float MinHeightRead;
    static Host _host;

    public static Host H
    {
        get
        {
            if (_host != null) return _host;
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            Directory.SetCurrentDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "dalvolin.Skysail.cfg"),
                "[1 - General]\nMinHeight = 50\n[9 - Debug]\nDetailedLog = true\n");
            Console.SetOut(Log);
            _host = Host.Start();
            MinHeightRead = Plugin.MinHeight.Value;
            Plugin.MinHeight.Value = 3f;
            return _host;
        }
    }

    public static string Editor(string file) => Path.Combine(Dir, "BepInEx", "config", "Skysail_editor", file);

    /// <summary>What the console got from here on.</summary>
    public static Func<string> Mark()
    {
        var h = H;
        int at = Log.GetStringBuilder().Length;
        return () => Log.GetStringBuilder().ToString(at, Log.GetStringBuilder().Length - at);
    }

    /// <summary>Runs the example's commands, one a line.</summary>
    public static void Do(string commands)
    {
        foreach (var line in commands.Split('\n')) Assert.True(H.Run(line), line);
    }

    /// <summary>No sail, on the ground, whole, the camera straight ahead, and a moment to settle.</summary>
    public static Host Fresh()
    {
        Do("equip none");
        var p = H.Local;
        p.TeleportTo(new Vector3(p.transform.position.x, 0, p.transform.position.z));
        p.m_health = 100; p.m_dead = false; p.m_stamina = 100;
        H.Camera.transform.rotation = Quaternion.identity;
        Do("remote 0\nwait 0.5");
        return H;
    }

    public static Vector3 Velocity => H.Local.GetComponent<Rigidbody>().linearVelocity;
    public static float Speed => new Vector3(Velocity.x, 0, Velocity.z).magnitude;
    public static int Glide => H.Local.GetComponent<ZNetView>().GetZDO().GetInt("Skysail_glide", 0);
}
