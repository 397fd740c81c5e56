// Stand-in for a WattBox IP power strip: dotnet run --project stubs/WattboxDevice -- PORT [MODEL] [OUTLETS]
using System;
using System.Threading;
using WattboxDevice;

var strip = new WattboxStrip(int.Parse(args[0]), args.Length > 2 ? int.Parse(args[2]) : 6);
if (args.Length > 1)
    strip.Model = args[1];
strip.Start();
Console.WriteLine($"WattBox stand-in {strip.Model} listening on 127.0.0.1:{strip.Port}");
Thread.Sleep(Timeout.Infinite);
