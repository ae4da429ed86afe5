/*
 * Picks a client executable from command-line flags and shows a borderless layered splash window
 * with the embedded logo. A 30 ms timer fades the logo in and starts the client after a short
 * delay. It then polls the client's process tree for a visible window and closes the splash once
 * one appears, the client exits, or the timeout passes. AlphaSurface owns the GDI memory DC that
 * UpdateLayeredWindow draws from, and SplashWindow disposes it along with the timer and the client
 * Process. Errors during setup or a tick are reported in a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BrameVo
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // Called before any form exists, so the working area and window coordinates used
                // for the layered window are physical pixels rather than DPI-scaled ones.
                Native.SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Resolve throws on a bad flag or a missing executable; the catch below reports it
                // and Main returns 1.
                string client = ClientPath.Resolve(AppDomain.CurrentDomain.BaseDirectory, args);
                // Application.Run returns when the splash closes, not when the client ends; the
                // launcher never waits for the client.
                using (SplashWindow splash = new SplashWindow(client)) { Application.Run(splash); }
                return 0;
            }
            catch (Exception error)
            {
                MessageBox.Show("Nao foi possivel abrir o cliente.\n\n" + error.Message, "Welvotro Welnoto", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    static class ClientPath
    {
        /// <summary>
        /// Every argument must be --gl or --dx, and the last one wins. With no arguments the gl
        /// build is preferred, and the dx build is used if the gl file is missing. An explicit flag
        /// gets no fallback: "--gl" with no gl executable throws FileNotFoundException.
        /// </summary>
        internal static string Resolve(string directory, string[] args)
        {
            string renderer = "gl";
            bool requested = false;
            foreach (string arg in args)
            {
                if (arg != "--gl" && arg != "--dx")
                    throw new ArgumentException("Opcao desconhecida: " + arg + ". Use --gl ou --dx.");
                // Strips the leading "--", so "--dx" becomes "dx" and the name is
                // "otclient_dx_x64.exe".
                renderer = arg.Substring(2);
                requested = true;
            }
            string path = Path.Combine(directory, "otclient_" + renderer + "_x64.exe");
            if (!File.Exists(path) && !requested)
                path = Path.Combine(directory, "otclient_dx_x64.exe");
            if (!File.Exists(path))
                throw new FileNotFoundException("Mantenha Welvotro Welnoto.exe na mesma pasta dos executaveis do OTC.", path);
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// The working directory is the executable's own folder, so the client finds files next to
        /// it. The returned Process is owned and disposed by SplashWindow.
        /// </summary>
        internal static Process Start(string path)
        {
            return Process.Start(new ProcessStartInfo(path)
            {
                WorkingDirectory = Path.GetDirectoryName(path),
                UseShellExecute = false
            });
        }
    }

    /// <summary>
    /// Timing rules in milliseconds, measured from when the splash is shown. The client launches at
    /// 900 ms, and the splash gives up 30 000 ms after that, at 30 900.
    /// </summary>
    sealed class StartupTimeline
    {
        internal const int LaunchDelay = 900;
        internal const int Timeout = 30900;
        internal bool Started { get; private set; }
        /// <summary>
        /// Returns true exactly once, on the first call at or after LaunchDelay, and latches
        /// Started so the client is never launched twice.
        /// </summary>
        internal bool ShouldStart(long elapsed) { if (Started || elapsed < LaunchDelay) return false; Started = true; return true; }
        /// <summary>
        /// Closing is considered only after launch; any of a visible client window, client exit, or
        /// reaching Timeout ends the splash.
        /// </summary>
        internal bool ShouldClose(long elapsed, bool windowVisible, bool exited) { return Started && (windowVisible || exited || elapsed >= Timeout); }
        internal byte Alpha(long elapsed)
        {
            // Linear fade from 0 to fully opaque over 220 ms, computed in long arithmetic. For
            // example, 110 ms gives 110*255/220 = 127. Negative input is clamped to 0, and
            // anything past 220 ms clamps to 255.
            return (byte)Math.Min(255, Math.Max(0, elapsed) * 255 / 220);
        }
    }

    static class ClientWindows
    {
        /// <summary>
        /// True if any top-level window owned by the client or one of its descendant processes is
        /// visible and has a non-empty rectangle. Non-positive ids give false without enumerating.
        /// </summary>
        internal static bool HasVisibleWindow(int processId)
        {
            if (processId <= 0) return false;
            HashSet<uint> clientProcesses = GetProcessTree((uint)processId);
            bool found = false;
            // EnumWindows visits top-level windows. Returning false from the callback stops the
            // walk at the first match.
            Native.EnumWindows(delegate(IntPtr window, IntPtr unused)
            {
                uint owner;
                Native.Rect bounds;
                // A zero thread id means the handle is no longer a window. The size check skips
                // visible windows with zero area.
                if (Native.GetWindowThreadProcessId(window, out owner) != 0 && clientProcesses.Contains(owner) &&
                    Native.IsWindowVisible(window) && Native.GetWindowRect(window, out bounds) &&
                    bounds.Right > bounds.Left && bounds.Bottom > bounds.Top)
                {
                    found = true;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Builds the set of the root process and all its descendants from a process snapshot's
        /// parent links. A child is accepted only if it started no earlier than its recorded
        /// parent. Windows can reuse process ids, so a stale parent id pointing at a later process
        /// is not followed.
        /// </summary>
        private static HashSet<uint> GetProcessTree(uint processId)
        {
            HashSet<uint> tree = new HashSet<uint> { processId };
            DateTime rootStarted;
            // Without the root's start time no child can be checked, so only the root itself is
            // used.
            if (!TryGetStartTime(processId, out rootStarted)) return tree;

            Dictionary<uint, uint> parents = new Dictionary<uint, uint>();
            IntPtr snapshot = Native.CreateToolhelp32Snapshot(Native.TH32CS_SNAPPROCESS, 0);
            // CreateToolhelp32Snapshot signals failure with INVALID_HANDLE_VALUE (-1), not zero.
            if (snapshot == new IntPtr(-1)) return tree;
            try
            {
                Native.ProcessEntry entry = new Native.ProcessEntry();
                // The entry's size field must be set before Process32First, or the enumeration
                // fails.
                entry.Size = (uint)Marshal.SizeOf(typeof(Native.ProcessEntry));
                if (Native.Process32First(snapshot, ref entry))
                    do parents[entry.ProcessId] = entry.ParentProcessId; while (Native.Process32Next(snapshot, ref entry));
            }
            finally { Native.CloseHandle(snapshot); }

            Dictionary<uint, DateTime> started = new Dictionary<uint, DateTime> { { processId, rootStarted } };
            bool changed;
            // Repeats passes until one adds nothing. A grandchild seen before its parent in one
            // pass is picked up on a later pass. Each pass either grows the set or ends the loop,
            // so it terminates.
            do
            {
                changed = false;
                foreach (KeyValuePair<uint, uint> pair in parents)
                {
                    DateTime parentStarted;
                    DateTime childStarted;
                    if (tree.Contains(pair.Key) || !started.TryGetValue(pair.Value, out parentStarted) ||
                        !TryGetStartTime(pair.Key, out childStarted) || childStarted < parentStarted) continue;
                    tree.Add(pair.Key);
                    // Recording the child's start time lets its own children be compared against
                    // it on a later pass.
                    started[pair.Key] = childStarted;
                    changed = true;
                }
            } while (changed);
            return tree;
        }

        /// <summary>
        /// Returns false when the process is gone (ArgumentException), has exited, or cannot be
        /// queried (Win32Exception). Times are converted to UTC so all comparisons use one clock.
        /// </summary>
        private static bool TryGetStartTime(uint processId, out DateTime started)
        {
            started = DateTime.MinValue;
            try
            {
                using (Process process = Process.GetProcessById((int)processId)) started = process.StartTime.ToUniversalTime();
                return true;
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return false; }
        }
    }

    static class Logo
    {
        /// <summary>
        /// The scale is the smallest of three limits: 680 px wide, the available width minus 48,
        /// and the available height minus 64. For example, a 1360x680 source on a 1920x1040 area
        /// gives min(0.5, 1.376, 1.435) = 0.5, so the result is 680x340. The caller owns and
        /// disposes the returned bitmap.
        /// </summary>
        internal static Bitmap Render(Size available)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WelnotoLogo.png"))
            {
                if (stream == null) throw new FileNotFoundException("A logo de abertura nao foi incluida no iniciador.");
                using (Image source = Image.FromStream(stream))
                {
                    double scale = Math.Min(680.0 / source.Width, Math.Min(Math.Max(1, available.Width - 48) / (double)source.Width, Math.Max(1, available.Height - 64) / (double)source.Height));
                    // Premultiplied ARGB matches what UpdateLayeredWindow expects for per-pixel
                    // alpha with AC_SRC_ALPHA.
                    Bitmap image = new Bitmap(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)), PixelFormat.Format32bppPArgb);
                    using (Graphics g = Graphics.FromImage(image))
                    using (ImageAttributes attributes = new ImageAttributes())
                    {
                        g.Clear(Color.Transparent);
                        // SourceCopy writes source pixels, alpha included, instead of blending
                        // them onto the cleared background.
                        g.CompositingMode = CompositingMode.SourceCopy;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        // Mirroring at the edges keeps the bicubic filter from sampling outside
                        // the image, which would leave a faint fringe around the scaled logo.
                        attributes.SetWrapMode(WrapMode.TileFlipXY);
                        g.DrawImage(source, new Rectangle(Point.Empty, image.Size), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                    }
                    return image;
                }
            }
        }
    }

    /// <summary>
    /// Keeps a GDI copy of the logo selected into a memory DC, used as the source for every
    /// UpdateLayeredWindow call.
    /// </summary>
    sealed class AlphaSurface : IDisposable
    {
        /// <summary>
        /// previousBitmap is the DC's original bitmap, put back before the logo bitmap is deleted.
        /// </summary>
        private IntPtr memoryDC, bitmap, previousBitmap;
        private readonly Size size;

        internal AlphaSurface(Bitmap image)
        {
            size = image.Size;
            // The screen DC is needed only to create a compatible DC and is released in finally on
            // every path.
            IntPtr screen = Native.GetDC(IntPtr.Zero);
            try
            {
                memoryDC = Native.CreateCompatibleDC(screen);
                if (memoryDC == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
                // GetHbitmap makes a separate GDI bitmap, so the managed Bitmap can be disposed
                // once this constructor returns.
                bitmap = image.GetHbitmap(Color.FromArgb(0));
                previousBitmap = Native.SelectObject(memoryDC, bitmap);
                // SelectObject reports failure as NULL or HGDI_ERROR (-1); both abort construction
                // and free what was already created.
                if (previousBitmap == IntPtr.Zero || previousBitmap == new IntPtr(-1)) throw new System.ComponentModel.Win32Exception();
            }
            catch { Dispose(); throw; }
            finally { Native.ReleaseDC(IntPtr.Zero, screen); }
        }

        /// <summary>
        /// Moves the window to the given point and redraws it from the memory DC. The constant
        /// alpha is combined with each pixel's own alpha. A failure throws a Win32Exception
        /// carrying the last error code.
        /// </summary>
        internal void Update(IntPtr window, Point location, byte alpha)
        {
            Native.Point destination = new Native.Point(location.X, location.Y);
            Native.Point origin = new Native.Point(0, 0);
            Native.Size nativeSize = new Native.Size(size.Width, size.Height);
            Native.Blend blend = new Native.Blend { SourceConstantAlpha = alpha, AlphaFormat = Native.AcSrcAlpha };
            if (!Native.UpdateLayeredWindow(window, IntPtr.Zero, ref destination, ref nativeSize, memoryDC, ref origin, 0, ref blend, Native.UlwAlpha))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Can run on a partly built instance from the constructor's catch and again from
        /// SplashWindow, because each handle is checked and all are zeroed afterwards.
        /// </summary>
        public void Dispose()
        {
            // The original bitmap goes back into the DC first, so the logo bitmap is no longer
            // selected when it is deleted.
            if (memoryDC != IntPtr.Zero && previousBitmap != IntPtr.Zero && previousBitmap != new IntPtr(-1)) Native.SelectObject(memoryDC, previousBitmap);
            if (bitmap != IntPtr.Zero) Native.DeleteObject(bitmap);
            if (memoryDC != IntPtr.Zero) Native.DeleteDC(memoryDC);
            memoryDC = bitmap = previousBitmap = IntPtr.Zero;
        }
    }

    sealed class SplashWindow : Form
    {
        private readonly string clientPath;
        private readonly AlphaSurface surface;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread alongside the form's own events.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 30 };
        private readonly Stopwatch clock = new Stopwatch();
        private readonly StartupTimeline timeline = new StartupTimeline();
        private Process client;
        /// <summary>
        /// Starts at 0, matching the alpha used when the window is first shown, so Tick only
        /// redraws when the fade value changes.
        /// </summary>
        private byte previousAlpha;

        internal SplashWindow(string path)
        {
            clientPath = path;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            // Uses the monitor under the cursor, and the logo is sized to fit its working area.
            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
            using (Bitmap image = Logo.Render(work.Size))
            {
                Size = image.Size;
                Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2);
                surface = new AlphaSurface(image);
            }
            timer.Tick += Tick;
        }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            // Keeps the window out of the taskbar and Alt+Tab, lets mouse input pass through, and
            // prevents activation. The layered style is what UpdateLayeredWindow requires.
            get { CreateParams value = base.CreateParams; value.ExStyle |= Native.WsExToolWindow | Native.WsExTransparent | Native.WsExNoActivate | Native.WsExLayered; return value; }
        }
        /// <summary>
        /// Gives the window its content at alpha 0 as soon as the handle exists. The null check
        /// covers a handle created before the constructor has assigned surface.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); if (surface != null) surface.Update(Handle, Location, 0); }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The clock starts only once the window is shown, so the fade and launch delay are
            // measured from when the splash becomes visible.
            surface.Update(Handle, Location, 0);
            clock.Start();
            timer.Start();
        }
        /// <summary>
        /// All content comes from UpdateLayeredWindow, so no background is painted.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }

        /// <summary>
        /// Dropped just before launch so the client's window can come up above the splash.
        /// </summary>
        internal void ReleaseStartupPriority() { TopMost = false; }

        /// <summary>
        /// The timer stops first so no later tick runs on the closing form. Close ends
        /// Application.Run in Main.
        /// </summary>
        private void Dismiss()
        {
            timer.Stop();
            Hide();
            Close();
        }

        /// <summary>
        /// Each tick advances the fade, launches the client once its time arrives, then checks
        /// whether the splash should close. Any exception closes the splash and shows the message.
        /// </summary>
        private void Tick(object sender, EventArgs e)
        {
            try
            {
                long elapsed = clock.ElapsedMilliseconds;
                byte alpha = timeline.Alpha(elapsed);
                if (alpha != previousAlpha) { surface.Update(Handle, Location, alpha); previousAlpha = alpha; }
                if (timeline.ShouldStart(elapsed))
                {
                    ReleaseStartupPriority();
                    client = ClientPath.Start(clientPath);
                }
                // Before launch there is nothing to poll.
                if (client == null) return;
                // Refresh discards cached process state so HasExited reflects the present.
                client.Refresh();
                bool exited = client.HasExited;
                // Once the client has exited, window enumeration is skipped.
                bool windowVisible = !exited && ClientWindows.HasVisibleWindow(client.Id);
                if (timeline.ShouldClose(elapsed, windowVisible, exited))
                {
                    // The exit code counts only if the client has exited; a visible window or the
                    // timeout counts as 0. The warning shows after the splash is gone, and a clean
                    // exit of 0 shows nothing.
                    int exitCode = exited ? client.ExitCode : 0;
                    Dismiss();
                    if (exitCode != 0)
                        MessageBox.Show("O OTC encerrou durante a abertura. Verifique o arquivo tibiaotcv8.log na pasta do cliente.", "Welvotro Welnoto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception error) { Dismiss(); MessageBox.Show("Nao foi possivel concluir a abertura.\n\n" + error.Message, "Welvotro Welnoto", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Disposing the client Process releases only the handle; the client keeps running.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                if (client != null) client.Dispose();
                if (surface != null) surface.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Win32 declarations used for the process snapshot, window enumeration, DPI awareness and
    /// layered-window drawing.
    /// </summary>
    static class Native
    {
        internal delegate bool EnumWindowsCallback(IntPtr window, IntPtr parameter);

        /// <summary>
        /// Pack 1 keeps the four bytes contiguous, matching the native BLENDFUNCTION layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct Blend { internal byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        /// <summary>
        /// Matches PROCESSENTRY32W for the W entry points below; 260 is MAX_PATH for the executable
        /// name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct ProcessEntry
        {
            internal uint Size, Usage, ProcessId;
            internal UIntPtr DefaultHeapId;
            internal uint ModuleId, Threads, ParentProcessId;
            internal int Priority;
            internal uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string Executable;
        }

        internal struct Rect
        {
            internal int Left, Top, Right, Bottom;
        }

        internal struct Point
        {
            internal int X, Y;
            internal Point(int x, int y) { X = x; Y = y; }
        }

        internal struct Size
        {
            internal int Width, Height;
            internal Size(int width, int height) { Width = width; Height = height; }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

        [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode)]
        internal static extern bool Process32First(IntPtr snapshot, ref ProcessEntry entry);

        [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode)]
        internal static extern bool Process32Next(IntPtr snapshot, ref ProcessEntry entry);

        [DllImport("kernel32.dll")]
        internal static extern bool CloseHandle(IntPtr handle);

        [DllImport("user32.dll")]
        internal static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr handle);

        [DllImport("user32.dll")]
        internal static extern bool EnumWindows(EnumWindowsCallback callback, IntPtr parameter);

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll")]
        internal static extern bool GetWindowRect(IntPtr window, out Rect rect);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetDC(IntPtr handle);

        [DllImport("user32.dll")]
        internal static extern int ReleaseDC(IntPtr handle, IntPtr dc);

        [DllImport("gdi32.dll", SetLastError = true)]
        internal static extern IntPtr CreateCompatibleDC(IntPtr dc);

        [DllImport("gdi32.dll", SetLastError = true)]
        internal static extern IntPtr SelectObject(IntPtr dc, IntPtr item);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteObject(IntPtr item);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteDC(IntPtr dc);

        /// <summary>
        /// SetLastError is set so Update can report Marshal.GetLastWin32Error after a failure.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UpdateLayeredWindow(IntPtr window, IntPtr destinationDC, ref Point destination, ref Size size, IntPtr sourceDC, ref Point source, uint colorKey, ref Blend blend, uint flags);

        /// <summary>
        /// Extended window styles OR'd into CreateParams.ExStyle.
        /// </summary>
        internal const int WsExToolWindow = 0x00000080;
        internal const int WsExTransparent = 0x00000020;
        internal const int WsExNoActivate = 0x08000000;
        internal const int WsExLayered = 0x00080000;
        internal const uint TH32CS_SNAPPROCESS = 0x00000002;
        internal const uint UlwAlpha = 0x00000002;
        internal const byte AcSrcAlpha = 0x01;
    }
}
