// Stand-in for the KEBA KeContact wallbox (a device), as a program:
//   dotnet run --project stubs/KebaWallbox -- MODBUSPORT UDPPORT [ADDRESS=VALUE ...]
// listens on 127.0.0.1 (port 0 picks a free one), sets each ADDRESS=VALUE as a 32-bit value
// and prints one line for each read, each write and each datagram until it is stopped.
namespace KebaWallbox
{
    using System;
    using System.Threading;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Aufruf: KebaWallbox MODBUSPORT UDPPORT [ADRESSE=WERT ...]");
                return 2;
            }

            using var wallbox = new Wallbox(int.Parse(args[0]), int.Parse(args[1]), Console.WriteLine);
            for (int i = 2; i < args.Length; i++)
            {
                string[] teile = args[i].Split('=', 2);
                wallbox.SetzeU32(int.Parse(teile[0]), uint.Parse(teile[1]));
            }
            Console.WriteLine("Modbus TCP auf 127.0.0.1:" + wallbox.ModbusPort + ", UDP auf 127.0.0.1:" + wallbox.UdpPort);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
