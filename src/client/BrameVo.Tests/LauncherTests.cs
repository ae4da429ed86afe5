/*
 * Exercises the launcher with xUnit: client path resolution, startup timing rules, logo sizing,
 * and two end-to-end runs that start real processes. Each filesystem test builds its own uniquely
 * named temp folder through Folder, so tests never share files. Process tests start children with
 * Run, poll with WaitFor, and kill the client processes they leave behind.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using BrameVo;
using Xunit;

namespace BrameVo.Tests
{
    public class LauncherTests
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Names found in the build output are copied in as real files, and every other name
        /// becomes an empty placeholder, so resolution tests only need the file to exist. Calling
        /// it with no names gives an empty folder.
        /// </summary>
        static string Folder(params string[] files)
        {
            string folder = Path.Combine(Path.GetTempPath(), "welnoto-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in files)
            {
                if (File.Exists(Path.Combine(Output, file))) File.Copy(Path.Combine(Output, file), Path.Combine(folder, file));
                else File.WriteAllText(Path.Combine(folder, file), "");
            }
            return folder;
        }

        static Process Run(string folder, string file, string arguments)
        {
            // The working directory is the temp folder, so files the child writes, such as the log
            // read later, land there.
            return Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false });
        }

        static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, then checks once more so the
            // result reflects the state after the last sleep.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void ResolveTakesGlThenFallsBackToDxUnlessARendererIsAsked()
        {
            // One folder holds both renderers and the other holds only dx, so the fallback can be
            // told apart from the default choice.
            string both = Folder("otclient_gl_x64.exe", "otclient_dx_x64.exe"), dx = Folder("otclient_dx_x64.exe");
            Assert.Equal(Path.Combine(both, "otclient_gl_x64.exe"), ClientPath.Resolve(both, new string[0]));
            Assert.Equal(Path.Combine(both, "otclient_dx_x64.exe"), ClientPath.Resolve(both, new[] { "--dx" }));
            Assert.Equal(Path.Combine(dx, "otclient_dx_x64.exe"), ClientPath.Resolve(dx, new string[0]));
        }

        [Fact]
        public void ResolveRejectsUnknownOptionsAndMissingClients()
        {
            string dx = Folder("otclient_dx_x64.exe");
            // Asking for gl where only dx exists fails as a missing file, not a fallback, while
            // the single-dash spelling is rejected as an unknown option.
            Assert.Throws<FileNotFoundException>(() => ClientPath.Resolve(dx, new[] { "--gl" }));
            Assert.Throws<ArgumentException>(() => ClientPath.Resolve(dx, new[] { "-gl" }));
            Assert.Throws<FileNotFoundException>(() => ClientPath.Resolve(Folder(), new string[0]));
        }

        [Fact]
        public void TimelineStartsOnceAndClosesOnlyAfterTheStart()
        {
            StartupTimeline timeline = new StartupTimeline();
            Assert.False(timeline.ShouldStart(899));
            // Before the start, closing is refused even with both flags set and the time past the
            // 30900 limit.
            Assert.False(timeline.ShouldClose(30900, true, true));
            Assert.True(timeline.ShouldStart(900));
            Assert.False(timeline.ShouldStart(950));
            // After the start, either flag closes at once, and without flags closing waits until
            // 30900; 30899 is still too early.
            Assert.False(timeline.ShouldClose(30899, false, false));
            Assert.True(timeline.ShouldClose(1000, true, false));
            Assert.True(timeline.ShouldClose(1000, false, true));
            Assert.True(timeline.ShouldClose(30900, false, false));
        }

        [Fact]
        public void AlphaRisesOver220MillisecondsAndStays()
        {
            StartupTimeline timeline = new StartupTimeline();
            Assert.Equal(0, timeline.Alpha(0));
            // 110 ms is halfway, and the test expects half of 255 rounded down.
            Assert.Equal(127, timeline.Alpha(110));
            Assert.Equal(255, timeline.Alpha(220));
            Assert.Equal(255, timeline.Alpha(30000));
        }

        [Fact]
        public void LogoIsAtMost680WideAndFitsASmallWorkingArea()
        {
            using (Bitmap large = Logo.Render(new Size(1920, 1080))) Assert.Equal(680, large.Width);
            // A 400-wide working area gives 352, which is 48 less than the area.
            using (Bitmap small = Logo.Render(new Size(400, 300))) Assert.Equal(400 - 48, small.Width);
        }

        [Fact]
        public void LauncherStartsTheClientAndExitsOnceItsWindowShows()
        {
            string folder = Folder("Welvotro Welnoto.exe", "Welvotro Welnoto.exe.config", "libwin32.so", "otclient_gl_x64.exe", "init.lua");
            using (Process launcher = Run(folder, "mono", "\"Welvotro Welnoto.exe\""))
            {
                // The launcher must exit cleanly within 20 seconds, leaving the client running.
                Assert.True(launcher.WaitForExit(20000));
                Assert.Equal(0, launcher.ExitCode);
            }
            // The process id is taken from the log line that reports the client window as shown.
            Match shown = Regex.Match(File.ReadAllText(Path.Combine(folder, "tibiaotcv8.log")), @"otclient_gl_x64\.exe\[(\d+)\]: window shown");
            Assert.True(shown.Success);
            using (Process client = Process.GetProcessById(int.Parse(shown.Groups[1].Value)))
            {
                Assert.False(client.HasExited);
                client.Kill();
            }
        }

        [Fact]
        public void VisibleWindowIsFoundInTheClientsProcessTreeOnly()
        {
            string folder = Folder("otclient_gl_x64.exe", "init.lua");
            // The shell starts the client as a grandchild after a short delay, so the check must
            // reach past direct children, while the sleep process never has a window.
            using (Process client = Run(folder, "./otclient_gl_x64.exe", ""))
            using (Process shell = Run(folder, "/bin/sh", "-c \"sleep 0.1; ./otclient_gl_x64.exe; true\""))
            using (Process unrelated = Run(folder, "sleep", "30"))
            {
                // Cleanup kills every process whose name starts with otclient_gl, including ones
                // started by the shell, plus the sleep process.
                try
                {
                    Assert.True(WaitFor(() => ClientWindows.HasVisibleWindow(client.Id)));
                    Assert.True(WaitFor(() => ClientWindows.HasVisibleWindow(shell.Id)));
                    Assert.False(ClientWindows.HasVisibleWindow(unrelated.Id));
                }
                finally { foreach (Process process in Process.GetProcesses()) if (process.ProcessName.StartsWith("otclient_gl")) process.Kill(); unrelated.Kill(); }
            }
        }
    }
}
