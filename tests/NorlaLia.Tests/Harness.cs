using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using NorlaLia.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorlaLia.Tests;

// One game instance through the example host; Dispose leaves no plug-in, patch, server or folder behind.
public sealed class Game : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "norlalia-test-" + Guid.NewGuid().ToString("N"));
    public readonly StringWriter Log = new StringWriter();
    readonly TextWriter console = Console.Out;
    readonly StringWriter output = new StringWriter();
    public readonly HostGame Host;

    /// <summary>Starts `host`, `host PORT` or `join …` with an optional .cfg text written first.</summary>
    public Game(string args = "host", string config = null)
    {
        Directory.CreateDirectory(Dir);
        if (config != null) File.WriteAllText(ConfigFile, config);
        BepInEx.Paths.ConfigPath = Dir;
        Console.SetOut(Log);
        Host = new HostGame(output);
        try { Host.Start(args.Split(' ')); }
        catch { Dispose(); throw; }
    }

    public string ConfigFile => Path.Combine(Dir, RailPlugin.Id + ".cfg");
    public static RailPlugin Plugin => RailPlugin.Instance;
    public static RailState State => RailPlugin.Instance.ViewState;
    public int Logged(string text) => Regex.Matches(Log.ToString(), Regex.Escape(text)).Count;
    public static int Count(string item) => GameManager.Instance.LocalPlayer.InventorySystem.GetItemCount(item);

    /// <summary>Runs each line, then its frames while the host is busy; returns what the lines printed.</summary>
    public string Run(params string[] lines)
    {
        int start = output.GetStringBuilder().Length;
        foreach (var line in lines)
        {
            Host.Execute(line);
            do Host.Frame(); while (Host.Busy);
        }
        return output.ToString().Substring(start);
    }

    public void Dispose()
    {
        try
        {
            Host.Stop();
            Assert.Null(RailPlugin.Instance);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(RailPlugin.Id));
        }
        finally
        {
            Console.SetOut(console);
            Directory.Delete(Dir, true);
        }
    }
}
