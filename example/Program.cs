using System;
using System.IO;
using Unity.Netcode;

namespace MoonTiers.Example
{
    /// <summary>
    /// Starts the example host: --dir DIR (the game folder, default ./game), --content FILE (the
    /// game's content, default the file beside this program), --credits N (default 60),
    /// --save NAME (default LCSaveFile1); --host PORT listens for clients, --client PORT joins a
    /// host, both at --address (default 127.0.0.1). With neither it is a host with no listener.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dir = "game", content = Path.Combine(AppContext.BaseDirectory, "content.txt"), save = "LCSaveFile1", address = "127.0.0.1";
            int credits = 60, hostPort = 0, clientPort = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--dir": dir = args[i + 1]; break;
                    case "--content": content = args[i + 1]; break;
                    case "--credits": credits = int.Parse(args[i + 1]); break;
                    case "--save": save = args[i + 1]; break;
                    case "--host": hostPort = int.Parse(args[i + 1]); break;
                    case "--client": clientPort = int.Parse(args[i + 1]); break;
                    case "--address": address = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine($"Unknown option {args[i]}. Options: --dir DIR, --content FILE, --credits N, --save NAME, --host PORT, --client PORT, --address IP.");
                        return 2;
                }
            }
            var network = new NetworkManager(isServer: clientPort == 0);
            network.OnClientConnectedCallback += id => Console.WriteLine($"Client {id} joined.");
            if (clientPort != 0)
            {
                network.StartClient(address, clientPort);
                Console.WriteLine($"Joined the host at {address}:{clientPort} as client {network.LocalClientId}.");
            }
            var host = new Host(dir, content, credits, save);
            // Messages from the other process are handled under this lock, between typed lines.
            lock (network) host.Start();
            if (hostPort != 0)
            {
                network.StartHost(address, hostPort);
                Console.WriteLine($"Hosting at {address}:{hostPort}.");
            }
            bool playing = true;
            while (playing)
            {
                Console.Write("> ");
                string line = Console.ReadLine();
                if (line == null) break;
                lock (network) playing = host.Do(line);
            }
            return 0;
        }
    }
}
