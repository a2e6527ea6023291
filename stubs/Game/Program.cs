// Stand-in for the game (BONELAB) and MelonLoader's host: loads every melon in its folder through
// MelonInfo, gives each its HarmonyInstance and calls OnInitializeMelon, then runs the frame loop.
// BoneMenu is shown as text, and the player acts by typing at the console.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BoneLib.BoneMenu;
using HarmonyLib;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;

namespace Game
{
    public static class Program
    {
        private const string Help = "Commands: N (press), N text (type), back, host [port], join <port>, spawn <barcode>, quit";

        private static Page _page = Page.Root;

        public static void Main(string[] args)
        {
            PlayerIDManager.LocalPlatformID = ulong.Parse(Option(args, "--id", (76561198000000000 + (ulong)Environment.ProcessId).ToString()));
            PlayerIDManager.LocalNickname = Option(args, "--name", "Player");

            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(file => file))
            {
                var info = Assembly.LoadFrom(file).GetCustomAttribute<MelonInfoAttribute>();
                // --no-fusion plays a game that doesn't have LabFusion installed.
                if (info == null || (info.Name == "LabFusion" && args.Contains("--no-fusion")))
                    continue;

                var melon = (MelonBase)Activator.CreateInstance(info.SystemType);
                melon.Info = info;
                melon.HarmonyInstance = new Harmony(info.Name);
                MelonBase.RegisteredMelons.Add(melon);
                MelonLogger.Msg($"Loaded {info.Name} v{info.Version} by {info.Author}");
            }

            // Only OnInitializeMelon and, each frame, OnUpdate are raised here; MelonLoader also
            // calls others, such as OnLateInitializeMelon and OnLateUpdate, which this host never
            // does.
            foreach (MelonBase melon in MelonBase.RegisteredMelons)
                melon.OnInitializeMelon();

            var input = new BlockingCollection<string>();
            new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;)
                    input.Add(line);
                input.CompleteAdding();
            }) { IsBackground = true }.Start();

            Console.WriteLine(Help);
            Show();
            while (!input.IsCompleted)
            {
                foreach (MelonBase melon in MelonBase.RegisteredMelons)
                    melon.OnUpdate();
                // Each frame waits up to 20 ms for a typed line and handles at most one, on the
                // same thread as OnUpdate, so frames come far slower than the game's.
                if (input.TryTake(out string line, 20) && !Run(line.Trim()))
                    return;
            }
        }

        private static string Option(string[] args, string name, string fallback)
        {
            int index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }

        private static bool Run(string line)
        {
            string[] words = line.Split(' ', 2);
            string rest = words.Length > 1 ? words[1] : "";
            try
            {
                if (words[0] == "quit")
                    return false;
                if (words[0] == "back")
                    _page = _page.Parent ?? _page;
                else if (words[0] is "host" or "join" or "spawn" && MelonBase.FindMelon("LabFusion", "Lakatrazz") == null)
                    Console.WriteLine("LabFusion isn't installed.");
                else if (words[0] == "host")
                    Lobby.Host(rest == "" ? 7777 : int.Parse(rest));
                else if (words[0] == "join")
                    Lobby.Join(int.Parse(rest));
                else if (words[0] == "spawn")
                    Lobby.Spawn(rest);
                else if (int.TryParse(words[0], out int number) && number >= 1 && number <= _page.Elements.Count)
                    Press(_page.Elements[number - 1], rest);
                else
                    Console.WriteLine(Help);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            Show();
            return true;
        }

        private static void Press(Element element, string text)
        {
            switch (element)
            {
                case Page page:
                    _page = page;
                    break;
                case FunctionElement function:
                    function.Callback?.Invoke();
                    break;
                case BoolElement toggle:
                    toggle.Value = !toggle.Value;
                    toggle.Callback?.Invoke(toggle.Value);
                    break;
                case StringElement box:
                    box.Value = text;
                    box.Callback?.Invoke(text);
                    break;
            }
        }

        private static void Show()
        {
            Console.WriteLine($"== {_page.ElementName} ==");
            for (int i = 0; i < _page.Elements.Count; i++)
            {
                Element element = _page.Elements[i];
                string kind = element switch
                {
                    Page _ => "[page]",
                    StringElement box => "[text] = " + box.Value,
                    BoolElement toggle => toggle.Value ? "[on]" : "[off]",
                    _ => "[button]"
                };
                Console.WriteLine($"{i + 1}. {element.ElementName} {kind}");
            }
        }
    }
}
