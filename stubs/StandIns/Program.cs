using ObteFen.StandIns;

// dotnet run --project stubs/StandIns -- <stand-in> <port> [files...]; Ctrl+C ends it.
switch (args.FirstOrDefault())
{
    case "zk" when args.Length >= 2:
        // Optional key=<comm key> and size=16 (record size; 40 without it) follow the punches file.
        var zkOptions = args.Skip(3).Select(a => a.Split('=')).ToDictionary(a => a[0], a => int.Parse(a[1]));
        using (var zk = new ZkTerminal(int.Parse(args[1]), zkOptions.GetValueOrDefault("key"), zkOptions.GetValueOrDefault("size", 40)))
        {
            // Punch lines: userId,yyyy-MM-dd HH:mm:ss[,verify[,state]]; more can be typed on stdin.
            if (args.Length > 2) zk.AddLines(File.ReadAllLines(args[2]));
            Console.Error.WriteLine($"ZK terminal stand-in on 127.0.0.1:{zk.Port}");
            while (Console.ReadLine() is { } line) zk.AddLines([line]);
            await Task.Delay(Timeout.Infinite);
        }
        break;
    case "modbus" when args.Length >= 2:
        using (var plc = new ModbusPlc(int.Parse(args[1])))
        {
            // Values as holding=1,2,3 input=4,5 coils=1,0,1 (from address 0).
            foreach (var (kind, values) in args.Skip(2).Select(a => (a.Split('=')[0], a.Split('=')[1].Split(','))))
            {
                if (kind == "holding") plc.Holding = values.Select(ushort.Parse).ToArray();
                if (kind == "input") plc.Input = values.Select(ushort.Parse).ToArray();
                if (kind == "coils") plc.Coils = values.Select(v => v == "1").ToArray();
            }
            Console.Error.WriteLine($"Modbus PLC stand-in on 127.0.0.1:{plc.Port}");
            await Task.Delay(Timeout.Infinite);
        }
        break;
    case "opcua" when args.Length >= 2:
        using (var server = new OpcUaServer(int.Parse(args[1])))
        {
            // Node values as ns=2;s=Temperature=21.5 (the last '=' ends the node id).
            foreach (var a in args.Skip(2))
                server.Values[a[..a.LastIndexOf('=')]] = a[(a.LastIndexOf('=') + 1)..];
            Console.Error.WriteLine($"OPC UA server stand-in on opc.tcp://127.0.0.1:{server.Port}");
            await Task.Delay(Timeout.Infinite);
        }
        break;
    case "tally" when args.Length >= 3:
        using (var tally = new TallyServer(args[2], int.Parse(args[1])))
        {
            Console.Error.WriteLine($"Tally XML server stand-in on http://127.0.0.1:{tally.Port}/ serving {args[2]}");
            await Task.Delay(Timeout.Infinite);
        }
        break;
    default:
        Console.Error.WriteLine("usage: StandIns zk <port> [punches.csv [key=N] [size=16]] | modbus <port> [holding=..] [input=..] [coils=..]"
            + " | opcua <port> [nodeId=value ...] | tally <port> <folder of company.xml, vouchers.xml, masters.xml>");
        return 2;
}
return 0;
