using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace NorlaLia.Host;

// `host [PORT]` or `join ADDRESS PORT` (optionally `--map MAP_ID`); commands come one a line on stdin.
public static class Program
{
    static volatile bool endOfInput;

    public static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var game = new HostGame(Console.Out);
        try { game.Start(args); }
        catch (ArgumentException e) { Console.Error.WriteLine(e.Message); return 2; }

        var lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) lines.Enqueue(line);
            endOfInput = true;
        }) { IsBackground = true }.Start();

        // 50 frames a second of real time; a command runs between frames when nothing is busy.
        var clock = Stopwatch.StartNew();
        for (long frame = 1; ; frame++)
        {
            game.Frame();
            if (!game.Busy)
            {
                bool done = endOfInput;
                if (lines.TryDequeue(out string line)) game.Execute(line);
                else if (done) break;
            }
            long ahead = frame * 20 - clock.ElapsedMilliseconds;
            if (ahead > 0) Thread.Sleep((int)ahead);
        }
        game.Stop();
        return 0;
    }
}
