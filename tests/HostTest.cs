using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CosmeticBoxScanner;
using CosmeticBoxScanner.Example;
using UnityEngine;
using Xunit;

// The engine stand-in is global, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in as the example's loader does, in a folder of its own, and captures the log.</summary>
public abstract class HostTest : IDisposable
{
    readonly TextWriter console = Console.Out;
    readonly string folder = Path.Combine(Path.GetTempPath(), "cbs-test-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter log = new StringWriter();
    GameHost host;

    protected HostTest()
    {
        Directory.CreateDirectory(folder);
        Environment.CurrentDirectory = folder;
        Console.SetOut(log);
    }

    /// <summary>Writes the user's config file, if lines are given, then loads the plug-in.</summary>
    protected void Start(params string[] config)
    {
        if (config.Length > 0)
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            File.WriteAllLines(Path.Combine("BepInEx", "config", "CosmeticBoxScanner.cfg"), config);
        }
        host = new GameHost();
    }

    protected void Run(string script)
    {
        if (host == null) Start();
        foreach (var line in script.Split('\n')) host.Run(line);
    }

    protected string Log => log.ToString();
    protected static BoxScanner Scanner => BoxScanner.Instance;
    protected static BoxEntry Box(int number) => Scanner.Boxes.Single(b => b.Number == number);
    protected static List<string> Labels => GUI.Recorded.Where(r => r.Text != null).Select(r => r.Text).ToList();
    protected static List<GUIRecord> Textures => GUI.Recorded.Where(r => r.Texture != null).ToList();

    public void Dispose()
    {
        Console.SetOut(console);
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(folder, true);
    }
}
