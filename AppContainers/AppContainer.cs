/*
 * Starts an external program from the application's base folder, waits up to ten seconds for its
 * main window, and moves that window into a static child window that WPF creates through HwndHost.
 * The program's window has its popup, caption and sizing-frame styles removed so it behaves as a
 * plain child of that host. StartAndEmbedProcess depends on m_hWndHost, which BuildWindowCore
 * sets. OnWindowPositionChanged then keeps the embedded window filling the host.
 * GlobalUse.s_scProp.BsServerExist is set when a program starts, and is cleared by ExitApp or by
 * the program's Exited event. ExitApp runs at the start of each embed, so at most one program is
 * held.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ScLog;

namespace AppContainers
{
    /// <summary>
    /// Hosts the main window of an external program inside a WPF page. The program runs as a
    /// borderless child of a host window that follows the control's size.
    /// </summary>
    public class AppContainer : HwndHost
    {
        /// <summary>
        /// GWL_STYLE is the GetWindowLong index of the window style, and the WS_ values are the
        /// style bits that embedding clears or sets.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPCHILDREN = 0x02000000;
        /// <summary>
        /// The unchecked cast is needed because 0x80000000 is above int.MaxValue; as an int it is
        /// the sign bit.
        /// </summary>
        private const int WS_POPUP = unchecked((int)0x80000000);
        private const int WS_CAPTION = 0x00C00000;
        private const int WS_THICKFRAME = 0x00040000;

        /// <summary>
        /// How long StartAndEmbedProcess waits for the program's main window.
        /// </summary>
        private const int WAIT_WINDOW_MS = 10000;

        /// <summary>
        /// m_Process is null when no program is held. m_hWndHost is zero until BuildWindowCore runs
        /// and after DestroyWindowCore. m_hWndApp stays zero until a main window has been embedded,
        /// and OnWindowPositionChanged tests it before moving anything.
        /// </summary>
        private Process m_Process = null;
        private IntPtr m_hWndHost = IntPtr.Zero;
        private IntPtr m_hWndApp = IntPtr.Zero;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int _exStyle, string _className, string _windowName, int _style,
            int _x, int _y, int _width, int _height, IntPtr _hWndParent, IntPtr _hMenu, IntPtr _hInstance, IntPtr _param);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr _hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetParent(IntPtr _hWndChild, IntPtr _hWndNewParent);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr _hWnd, int _index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr _hWnd, int _index, int _newLong);

        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr _hWnd, int _x, int _y, int _width, int _height, bool _repaint);

        protected override HandleRef BuildWindowCore(HandleRef _hWndParent)
        {
            // The host starts at size zero because layout sizes it later through
            // OnWindowPositionChanged. WS_CLIPCHILDREN keeps the host from painting over the
            // embedded window.
            m_hWndHost = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN,
                0, 0, 0, 0, _hWndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return new HandleRef(this, m_hWndHost);
        }

        protected override void DestroyWindowCore(HandleRef _hWnd)
        {
            DestroyWindow(_hWnd.Handle);
            m_hWndHost = IntPtr.Zero;
        }

        /// <summary>
        /// The host window has just been moved or resized; the embedded window follows it.
        /// </summary>
        protected override void OnWindowPositionChanged(Rect _rcBoundingBox)
        {
            base.OnWindowPositionChanged(_rcBoundingBox);
            if (m_hWndApp != IntPtr.Zero)
            {
                // Coordinates are relative to the host, so 0,0 is its top-left corner. Sizes are
                // truncated, so a width of 800.6 gives 800.
                MoveWindow(m_hWndApp, 0, 0, (int)_rcBoundingBox.Width, (int)_rcBoundingBox.Height, true);
            }
        }

        /// <summary>
        /// Ends the program already held, starts _file from the application's folder and embeds
        /// its main window.
        /// </summary>
        public void StartAndEmbedProcess(string _file, string _arguments)
        {
            // Any earlier program is killed and the flag cleared before the new one sets the flag
            // again.
            ExitApp();
            try
            {
                // The file is resolved against the base directory rather than the current
                // directory, and the program runs with that folder as its working directory.
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                ProcessStartInfo info = new ProcessStartInfo(Path.Combine(folder, _file), _arguments)
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false
                };
                // EnableRaisingEvents is needed, or Exited is never raised.
                m_Process = new Process { StartInfo = info, EnableRaisingEvents = true };
                m_Process.Exited += Process_Exited;
                m_Process.Start();
                // The flag is set as soon as the process starts, before any window is found, and
                // stays set even if no window appears.
                GlobalUse.s_scProp.BsServerExist = true;
                LogHelper.dbg("Start " + _file + " " + _arguments);

                // Polls every 100 ms. Refresh is needed because Process caches MainWindowHandle.
                // The loop stops at the first of these: a window appears, the process exits, or
                // 10000 ms pass. It blocks the calling thread the whole time.
                Stopwatch watch = Stopwatch.StartNew();
                m_Process.Refresh();
                while (m_Process.MainWindowHandle == IntPtr.Zero && !m_Process.HasExited && watch.ElapsedMilliseconds < WAIT_WINDOW_MS)
                {
                    Thread.Sleep(100);
                    m_Process.Refresh();
                }
                // If no window was found, the process stays in m_Process, so a later ExitApp still
                // ends it. m_hWndApp stays zero, so resizes are ignored.
                if (m_Process.HasExited || m_Process.MainWindowHandle == IntPtr.Zero)
                {
                    LogHelper.err("No main window of " + _file + " to embed!");
                    return;
                }

                m_hWndApp = m_Process.MainWindowHandle;
                SetParent(m_hWndApp, m_hWndHost);
                // WS_POPUP must go because a window can't be both popup and child. A captioned,
                // resizable window loses its title bar and sizing border here.
                int style = GetWindowLong(m_hWndApp, GWL_STYLE);
                style = (style & ~(WS_POPUP | WS_CAPTION | WS_THICKFRAME)) | WS_CHILD;
                SetWindowLong(m_hWndApp, GWL_STYLE, style);
                // ActualWidth and ActualHeight are in device-independent units, while MoveWindow
                // takes pixels. At 144 DPI, M11 is 1.5, so a width of 400 becomes 600 pixels. With
                // no presentation source the scale stays 1.
                PresentationSource source = PresentationSource.FromVisual(this);
                Matrix toDevice = source != null ? source.CompositionTarget.TransformToDevice : Matrix.Identity;
                MoveWindow(m_hWndApp, 0, 0, (int)(ActualWidth * toDevice.M11), (int)(ActualHeight * toDevice.M22), true);
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown. m_Process may already be set at this point.
                LogHelper.err("Exception in StartAndEmbedProcess, " + ex.Message);
            }
        }

        /// <summary>
        /// Ends the program held, if any.
        /// </summary>
        public void ExitApp()
        {
            if (m_Process == null)
            {
                return;
            }

            try
            {
                // Unhooked first, so the ended program's late Exited event can't clear the flag of
                // the next one.
                m_Process.Exited -= Process_Exited;
                // WaitForExit ensures the old process is gone before the caller starts another
                // one.
                if (!m_Process.HasExited)
                {
                    m_Process.Kill();
                    m_Process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                LogHelper.err("Exception in ExitApp, " + ex.Message);
            }
            // These are reset even when killing failed, so the instance no longer holds that
            // process.
            m_Process = null;
            m_hWndApp = IntPtr.Zero;
            GlobalUse.s_scProp.BsServerExist = false;
        }

        /// <summary>
        /// Handles only an exit the program makes by itself, since ExitApp unhooks this handler
        /// before it kills the program.
        /// </summary>
        private void Process_Exited(object sender, EventArgs e)
        {
            LogHelper.dbg("Embedded process exited!");
            GlobalUse.s_scProp.BsServerExist = false;
        }
    }
}
