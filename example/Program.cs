using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using YggShootGrowth.Example;

// Does the game's part: cuts each `stump:X,Z` or `small:X,Z` the game's way, lets network time
// pass the longest regrowth delay, saves the world and shows what regrew.
const string Usage = "usage: dotnet run --project example -- stump:X,Z small:X,Z ...";
var cuts = new List<(string Prefab, float X, float Z)>();
foreach (var arg in args)
{
    var parts = arg.Split(':', ',');
    string prefab = parts[0] == "stump" ? "ShootStump" : parts[0] == "small" ? "YggaShoot_small1" : null;
    if (parts.Length != 3 || prefab == null
        || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
        || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
    {
        Console.Error.WriteLine($"Can't read the argument '{arg}'.");
        Console.Error.WriteLine(Usage);
        return 2;
    }
    cuts.Add((prefab, x, z));
}

var plugin = DemoWorld.StartPlugin();
DemoWorld.Load(1);
// The tracker notices the loaded world in its first frame.
DemoWorld.RunFrames(1f);
foreach (var cut in cuts)
{
    DemoWorld.Cut(cut.Prefab, cut.X, cut.Z);
    Console.WriteLine($"Cut {cut.Prefab} at ({cut.X}, {cut.Z}).");
}
// The tracker processes its queue every 5 s, so a few seconds more than the delay suffice.
DemoWorld.RunFrames(Math.Max(plugin.StumpRegrowthDelaySeconds.Value, plugin.SmallShootRegrowthDelaySeconds.Value) + 10f);
ZNet.instance.SaveWorld();

foreach (var shoot in UnityEngine.Object.FindObjectsOfType<HoverText>())
{
    var position = shoot.transform.position;
    var distance = cuts.Min(c => Utils.DistanceXZ(position, new Vector3(c.X, position.y, c.Z)));
    Console.WriteLine($"Regrown shoot at {position}, {distance:0.00} m from its cut spot: \"{shoot.GetHoverText()}\"");
}
foreach (var file in Directory.EnumerateFiles(Paths.ConfigPath, "*.regrowth", SearchOption.AllDirectories))
{
    Console.WriteLine($"Saved queue: {file}");
}
return 0;
