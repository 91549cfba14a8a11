using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using FishVsHunters.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FishVsHunters.Tests
{
    /// <summary>The plugin's state is static: every test class runs in this one collection.</summary>
    [CollectionDefinition("plugin", DisableParallelization = true)]
    public class PluginCollection { }

    /// <summary>The plugin loaded once, as the example loads it, driven by the example's commands.</summary>
    internal static class World
    {
        private static Host _host;
        private static StringWriter _log;

        internal static string ConfigDir { get; } = Path.Combine(Path.GetTempPath(), "fvh-tests-" + Guid.NewGuid().ToString("N"));

        private static Host Load()
        {
            if (_host != null) return _host;
            Paths.ConfigPath = ConfigDir;
            _log = new StringWriter();
            Console.SetOut(_log);
            Host.LoadPlugins(typeof(Plugin).Assembly);
            _host = new Host(_log);
            _host.Frames(Host.FrameTime);
            return _host;
        }

        /// <summary>Runs the commands and returns what they printed.</summary>
        internal static string Run(params string[] commands)
        {
            var host = Load();
            Console.SetOut(_log);
            int start = _log.GetStringBuilder().Length;
            foreach (var c in commands) host.Execute(c);
            return _log.GetStringBuilder().ToString(start, _log.GetStringBuilder().Length - start);
        }

        /// <summary>A new hosted session with the host's human at its spawn.</summary>
        internal static string Fresh(params string[] commands)
        {
            Run("stop");
            match.Config.AutoRestartRounds.Value = true;
            return Run(new[] { "host " + Guid.NewGuid().ToString("N"), "wait 0.2" }.Concat(commands).ToArray());
        }

        internal static Player Player(string name) => GameSession.Find(name);
        internal static Creature Body(string name) => Host.BodyOf(Player(name));
        internal static match.FishRuntime Runtime(string name) => match.FishRegistry.GetByOwner(Player(name).Owner);

        /// <summary>The texts the GUI drew in the last frame, one a line.</summary>
        internal static string Hud() => string.Join("\n", UnityEngine.GUI.LastFrame.Select(c => c.Text));

        /// <summary>Debug hotkeys on for the scope of a test.</summary>
        internal static IDisposable DebugTools()
        {
            match.Config.DebugToolsEnabled.Value = true;
            return new Undo(() => match.Config.DebugToolsEnabled.Value = false);
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }

        /// <summary>Runs the example program itself in a working folder, with commands on its input.</summary>
        internal static string RunExample(string workDir, params string[] commands)
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            var psi = new ProcessStartInfo("dotnet", $"\"{dll}\"")
            {
                WorkingDirectory = workDir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            p.StandardInput.Write(string.Join("\n", commands) + "\n");
            p.StandardInput.Close();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }
    }
}
