// Stand-in for the grid, a game's server: takes the one account given on its command line at
// 127.0.0.1:<port>, prints each line the bot sends and hands each line typed to the bot.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Grid
{
    class Grid
    {
        private static volatile TcpClient _bot;
        private static volatile StreamWriter _botWriter;

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("[Grid] : Listening on 127.0.0.1:" + args[0] + ".");
            new Thread(Type) { IsBackground = true }.Start();
            while (true) Serve(listener.AcceptTcpClient(), args[1..4]);
        }

        // each line typed goes to the logged-in bot, but "kick" drops its connection
        private static void Type()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Equals("kick")) _bot?.Close();
                else _botWriter?.WriteLine(line);
            }
        }

        private static void Serve(TcpClient bot, string[] account)
        {
            StreamReader reader = new StreamReader(bot.GetStream());
            StreamWriter writer = new StreamWriter(bot.GetStream()) { AutoFlush = true, NewLine = "\n" };
            _bot = bot;
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] words = line.Split(' ', 4);
                    if (!words[0].Equals("login"))
                    {
                        Console.WriteLine(line);
                        continue;
                    }
                    Console.WriteLine(string.Join(" ", words.Take(3)));
                    if (!words.Skip(1).SequenceEqual(account))
                    {
                        writer.WriteLine("login fail");
                        break;
                    }
                    writer.WriteLine("login ok\nsim\neventqueue\nappearance ok");
                    _botWriter = writer;
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            _botWriter = null;
            bot.Close();
        }
    }
}
