/*
 * Main reads the process's own command line, so each test starts the built AppUpdater.dll with
 * dotnet as its own process, in a fresh folder, and checks what it printed and the files it left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace AppUpdater.Tests
{
    // The tests run sleep, sh and /proc/version, and set a run bit.
    [SupportedOSPlatform("linux")]
    public class ProgramTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("appupdater").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AppUpdater.dll"));
            foreach (string s in args)
            {
                info.ArgumentList.Add(s);
            }

            using var process = Process.Start(info);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReplacesTargetWithSource(bool targetExists)
        {
            if (targetExists)
            {
                File.WriteAllText(PathOf("app"), "old");
                // A backup left from an earlier update must not stop this one.
                File.WriteAllText(PathOf("app.bak"), "stale");
            }
            File.WriteAllText(PathOf("app.new"), "new");

            string output = Run("/target:app", "/source:app.new");

            Assert.Contains("file updated.", output);
            Assert.Contains("done.", output);
            Assert.Equal("new", File.ReadAllText(PathOf("app")));
            Assert.False(File.Exists(PathOf("app.new")));
            Assert.False(File.Exists(PathOf("app.bak")));
        }

        [Fact]
        public void RefusesMissingTargetSwitchOrSourceFile()
        {
            File.WriteAllText(PathOf("app.new"), "new");
            Assert.Contains("target parameter is missing.", Run("/source:app.new"));
            Assert.True(File.Exists(PathOf("app.new")));

            File.WriteAllText(PathOf("app"), "old");
            Assert.Contains("source file was not found.", Run("/target:app", "/source:missing"));
            Assert.Equal("old", File.ReadAllText(PathOf("app")));
        }

        [Fact]
        public void RestoresTargetWhenReplaceFails()
        {
            File.WriteAllText(PathOf("app"), "old");

            // /proc/version exists but cannot be removed, so moving it fails after the backup.
            string output = Run("/target:app", "/source:/proc/version");

            Assert.Contains("failed replacing target file with source.", output);
            Assert.Equal("old", File.ReadAllText(PathOf("app")));
            Assert.False(File.Exists(PathOf("app.bak")));
        }

        [Fact]
        public void WaitsForProcessBeforeReplacing()
        {
            File.WriteAllText(PathOf("app.new"), "new");
            using var sleep = Process.Start("sleep", "2");

            string output = Run("/target:app", "/source:app.new", "/waitforexit:" + sleep.Id);

            Assert.Contains("waiting for process to exit: " + sleep.Id, output);
            // The updater itself takes far less than two seconds, so sleep has ended only if it
            // was waited for.
            Assert.True(sleep.HasExited);
            Assert.Equal("new", File.ReadAllText(PathOf("app")));

            File.WriteAllText(PathOf("app.new"), "newer");
            output = Run("/target:app", "/source:app.new", "/waitforexit:" + int.MaxValue);

            Assert.Contains("process not found, skipping wait.", output);
            Assert.Equal("newer", File.ReadAllText(PathOf("app")));
        }

        [Fact]
        public void StartsTargetWithOrWithoutReplace()
        {
            File.WriteAllText(PathOf("app.new"), "#!/bin/sh\necho started > started\n");
            File.SetUnixFileMode(PathOf("app.new"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Assert.Contains("starting process...", Run("/target:app", "/source:app.new", "/autorun"));
            Assert.True(Started());

            File.Delete(PathOf("started"));
            string output = Run("/target:app", "/autorun");

            Assert.DoesNotContain("file updated.", output);
            Assert.True(Started());
        }

        private bool Started()
        {
            // The updater does not wait for the process it starts, so its marker may come late.
            for (int i = 0; i < 100 && !File.Exists(PathOf("started")); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(PathOf("started"));
        }
    }
}
