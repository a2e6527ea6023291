using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit.Sdk;

namespace GlobalNotifs.Tests
{
    // One running instance of the stand-in game, in a folder of its own: the test types at its
    // console and waits for what it prints.
    public sealed class Game : IDisposable
    {
        private static readonly string GameDll =
            AppContext.BaseDirectory.Replace("/tests/bin/", "/stubs/Game/bin/") + "Game.dll";

        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        public readonly string Folder;

        public Game(string name, ulong id, string options = "", string folder = null)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory().FullName;
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{GameDll}\" --id {id} --name {name} {options}")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        public Game Do(params string[] commands)
        {
            foreach (string command in commands)
                _process.StandardInput.WriteLine(command);
            return this;
        }

        // Waits for the next line that holds the text: returns it with the lines printed before it.
        public string Expect(string text)
        {
            var seen = new List<string>();
            while (_lines.TryTake(out string line, 10000))
            {
                seen.Add(line);
                if (line.Contains(text))
                    return string.Join("\n", seen);
            }

            throw new XunitException($"\"{text}\" wasn't printed. Printed:\n" + string.Join("\n", seen));
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
