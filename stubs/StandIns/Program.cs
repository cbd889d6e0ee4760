using ObteFen.StandIns;

// dotnet run --project stubs/StandIns -- <stand-in> <port> [files...]; Ctrl+C ends it.
switch (args.FirstOrDefault())
{
    case "zk" when args.Length >= 2:
        using (var zk = new ZkTerminal(int.Parse(args[1])))
        {
            // Punch lines: userId,yyyy-MM-dd HH:mm:ss[,verify[,state]]; more can be typed on stdin.
            if (args.Length > 2) zk.AddLines(File.ReadAllLines(args[2]));
            Console.Error.WriteLine($"ZK terminal stand-in on 127.0.0.1:{zk.Port}");
            while (Console.ReadLine() is { } line) zk.AddLines([line]);
            await Task.Delay(Timeout.Infinite);
        }
        break;
    default:
        Console.Error.WriteLine("usage: StandIns zk <port> [punches.csv]");
        return 2;
}
return 0;
