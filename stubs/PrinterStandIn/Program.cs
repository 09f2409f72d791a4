// Console front end of the SPP-R210 stand-in: dotnet run --project stubs/PrinterStandIn -- [port]; not the real device.
using System;
using System.Threading;

namespace PrinterStandIn
{
    static class Program
    {
        const string Help = "commands: swipe T1 T2 T3 (- = empty) | paper empty|ok | cover open|close | power N | vpos N"
            + " | mode A-F | sentinel N | card none|HEX | dump | quit";

        static int Main(string[] args)
        {
            int port = 9100;
            if (args.Length > 0 && !int.TryParse(args[0], out port))
            {
                Console.WriteLine("usage: PrinterStandIn [port]");
                return 1;
            }
            using (Printer printer = new Printer(port))
            {
                printer.Start();
                Console.WriteLine("SPP-R210 stand-in listening on 127.0.0.1:" + printer.Port);
                Console.WriteLine(Help);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim() == "quit")
                        return 0;
                    try
                    {
                        Console.WriteLine(Run(printer, line.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                    }
                    catch (FormatException e)
                    {
                        Console.WriteLine("bad value: " + e.Message);
                    }
                    catch (OverflowException e)
                    {
                        Console.WriteLine("bad value: " + e.Message);
                    }
                }
                if (Console.IsInputRedirected)
                    Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        static string Run(Printer printer, string[] words)
        {
            if (words.Length == 0)
                return "";
            string arg = words.Length > 1 ? words[1] : "";
            switch (words[0] + " " + arg)
            {
                case "paper empty":
                case "paper ok":
                    printer.PaperEmpty = arg == "empty";
                    return "paper " + arg;
                case "cover open":
                case "cover close":
                    printer.CoverOpen = arg == "open";
                    return "cover " + arg;
                case "card none":
                    printer.CardAtr = null;
                    printer.CardPowered = false;
                    return "no card";
            }
            switch (words[0])
            {
                case "swipe":
                    string[] tracks = new string[3];
                    for (int i = 0; i < 3; i++)
                    {
                        tracks[i] = words.Length > i + 1 && words[i + 1] != "-" ? words[i + 1] : "";
                    }
                    return printer.Swipe(tracks[0], tracks[1], tracks[2]) ? "swiped" : "no connection open";
                case "power":
                    printer.PowerLevel = byte.Parse(arg);
                    return "power level " + printer.PowerLevel;
                case "vpos":
                    printer.VerticalPosition = int.Parse(arg);
                    return "vertical position " + printer.VerticalPosition;
                case "mode":
                    printer.ReaderMode = char.ToUpperInvariant(char.Parse(arg));
                    return "reader mode " + printer.ReaderMode;
                case "sentinel":
                    printer.SentinelMode = int.Parse(arg);
                    return "sentinel mode " + printer.SentinelMode;
                case "card" when arg.Length > 0:
                    printer.CardAtr = Convert.FromHexString(arg);
                    printer.CardPowered = false;
                    return "card inserted, ATR " + Convert.ToHexString(printer.CardAtr);
                case "dump":
                    byte[] all = printer.Received;
                    return all.Length + " bytes received: " + BitConverter.ToString(all).Replace('-', ' ');
            }
            return Help;
        }
    }
}
