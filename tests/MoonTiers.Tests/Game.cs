using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(MaxParallelThreads = 4)]

namespace MoonTiers.Tests
{
    /// <summary>
    /// The example host in a process of its own, in a game folder of its own, typed at as a player
    /// would: each line waits for the host's next prompt and gives back what it printed.
    /// </summary>
    sealed class Game : IDisposable
    {
        public const string Moons = "MoonTiers.Moons.cfg", General = "bribetro.MoonTiers.cfg";

        public readonly string Dir;
        /// <summary>What the host printed before its first prompt.</summary>
        public readonly string Startup;
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        int read;

        public Game(string dir = null, params string[] options)
        {
            Dir = dir ?? Directory.CreateTempSubdirectory("moontiers-").FullName;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "MoonTiers.Example.dll"), "--dir", Dir }.Concat(options))
                start.ArgumentList.Add(arg);
            process = Process.Start(start);
            new Thread(() =>
            {
                int c;
                while ((c = process.StandardOutput.Read()) >= 0) lock (output) output.Append((char)c);
            }) { IsBackground = true }.Start();
            Startup = Next();
        }

        /// <summary>A game with 1000 credits that starts with these settings in its files: (file, section, key, value).</summary>
        public static Game With(params (string File, string Section, string Key, string Value)[] settings)
            => new Game(Folder(settings), "--credits", "1000");

        /// <summary>A new game folder with these settings in its files.</summary>
        public static string Folder(params (string File, string Section, string Key, string Value)[] settings)
        {
            string dir = Directory.CreateTempSubdirectory("moontiers-").FullName;
            foreach (var s in settings) Set(dir, s.File, s.Section, s.Key, s.Value);
            return dir;
        }

        /// <summary>Puts the other mods' stand-ins into the folder's plugins folder.</summary>
        public static string WithOtherMods(string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "plugins"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "OtherMods.dll"), Path.Combine(dir, "BepInEx", "plugins", "OtherMods.dll"));
            return dir;
        }

        public static string FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        public string Type(string line)
        {
            process.StandardInput.WriteLine(line);
            return Next();
        }

        /// <summary>Types each line in turn; everything printed for them.</summary>
        public string Play(params string[] lines) => string.Concat(lines.Select(Type));

        /// <summary>Waits until the host has printed the text, between prompts or not.</summary>
        public void WaitFor(string text)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(10))
                lock (output) if (output.ToString().Contains(text)) return;
            lock (output) throw new TimeoutException($"No \"{text}\"; the host printed:\n" + output);
        }

        /// <summary>The output up to the next prompt, a "> " that starts a line.</summary>
        string Next()
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(10))
            {
                bool exited = process.HasExited;
                lock (output)
                {
                    string all = output.ToString();
                    for (int at = all.IndexOf("> ", read); at >= 0; at = all.IndexOf("> ", at + 1))
                    {
                        if (at > 0 && all[at - 1] != '\n') continue;
                        string text = all.Substring(read, at - read);
                        read = at + 2;
                        return text;
                    }
                    if (exited && clock.Elapsed > TimeSpan.FromSeconds(1)) break;
                }
            }
            lock (output) throw new TimeoutException("No prompt; the host printed:\n" + output);
        }

        /// <summary>Edits a setting in one of the config files, as a player with a text editor would.</summary>
        public void Set(string file, string section, string key, string value) => Set(Dir, file, section, key, value);

        public static void Set(string dir, string file, string section, string key, string value)
        {
            string path = Path.Combine(dir, "BepInEx", "config", file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new System.Collections.Generic.List<string>();
            int at = lines.IndexOf($"[{section}]");
            int line = at < 0 ? -1 : lines.FindIndex(at, l => l.StartsWith(key + " = "));
            if (line >= 0 && !lines.Skip(at + 1).Take(line - at - 1).Any(l => l.StartsWith("["))) lines[line] = $"{key} = {value}";
            else lines.AddRange(new[] { $"[{section}]", $"{key} = {value}" });
            File.WriteAllLines(path, lines);
        }

        public string Read(string name) => File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", name));

        /// <summary>One section of the moon file, its header included.</summary>
        public string Section(string name)
        {
            string file = Read(Moons);
            int at = file.IndexOf($"[{name}]\n");
            int end = file.IndexOf("\n[", at + 1);
            return file.Substring(at, (end < 0 ? file.Length : end) - at);
        }

        /// <summary>Ends the host; the game folder stays for a restart.</summary>
        public void Quit()
        {
            if (!process.HasExited)
            {
                process.StandardInput.WriteLine("quit");
                process.WaitForExit(10000);
            }
        }

        public void Dispose()
        {
            Quit();
            if (!process.HasExited) process.Kill();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
