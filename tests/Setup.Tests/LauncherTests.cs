using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class LauncherTests {
    [Fact]
    public void PlayBindsTheRunToTheInstallationAndHoldsTheLauncherLock() {
        string folder = Harness.Folder(), root = Path.Combine(folder, "Game");
        Harness.Install(folder);
        string run = Path.Combine(root, "Data", "run"), game = Path.Combine(root, "Programs", "Game"), manifest;
        manifest = Harness.Hex(File.ReadAllBytes(Path.Combine(game, "candidate-manifest.json")));
        // The installed front end stands behind a probe that reports what it was started with,
        // then waits, so the binding can be checked against the running process.
        File.Move(Path.Combine(game, "ResurrectionLauncher.exe"), Path.Combine(folder, "frontend.exe"));
        File.WriteAllText(Path.Combine(game, "ResurrectionLauncher.exe"), "#!/bin/sh\necho \"$ES2R_FULL_RUN_SESSION $ES2R_FULL_RUN_MANIFEST $$\" > ../../probe\nwhile [ ! -f ../../done ]; do sleep 0.1; done\nexit 7\n");
        Harness.Run("chmod", "+x " + Harness.Quote(Path.Combine(game, "ResurrectionLauncher.exe")));
        using (Process play = Process.Start(new ProcessStartInfo("mono", Harness.Quote(Path.Combine(root, "Programs", "Play.exe"))) { UseShellExecute = false })) {
            string probe = Path.Combine(root, "probe");
            for (int i = 0; i < 100 && !File.Exists(probe); i++) Thread.Sleep(100);
            string[] started = File.ReadAllText(probe).Split();
            string session = started[0];
            JavaScriptSerializer json = new JavaScriptSerializer();
            var open = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(run, "open.json")));
            Assert.Matches("^[0-9a-f]{32}$", session);
            Assert.Equal(session, open["session"]);
            Assert.Equal(manifest, started[1]);
            Assert.Equal(manifest, open["manifest"]);
            string stamp = Path.Combine(run, "launches", session, "started.json");
            for (int i = 0; i < 50 && !File.Exists(stamp); i++) Thread.Sleep(100);
            var launch = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(stamp));
            int pid = int.Parse(started[2]);
            Assert.Equal(pid, Convert.ToInt32(launch["pid"]));
            // Mono derives a process's start time from the boot time, which it recomputes on each
            // call, so two readings differ by microseconds; Windows gives the same value.
            using (Process frontend = Process.GetProcessById(pid)) Assert.InRange(Convert.ToInt64(launch["creation"]) - frontend.StartTime.ToFileTimeUtc(), -100000, 100000);
            using (FileStream held = new FileStream(Path.Combine(run, "launcher.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                Assert.Throws<IOException>(() => held.Lock(0, 1));
            File.WriteAllText(Path.Combine(root, "done"), "");
            Assert.True(play.WaitForExit(30000));
            Assert.Equal(7, play.ExitCode);
        }
        // The real front end is started the same way and fails to load WPF under Mono; Play passes its code on.
        File.Delete(Path.Combine(game, "ResurrectionLauncher.exe")); File.Move(Path.Combine(folder, "frontend.exe"), Path.Combine(game, "ResurrectionLauncher.exe"));
        Harness.Result real = Harness.Run("mono", Harness.Quote(Path.Combine(root, "Programs", "Play.exe")));
        Assert.Equal(1, real.Code);
        Assert.Contains("PresentationFramework", real.Error);
        Assert.Equal(2, Directory.GetDirectories(Path.Combine(run, "launches")).Length);
    }
}
