/*
 * Keeps a pool of host processes that are already running, each wrapped in an aiebrowser, so a
 * caller can get a browser without waiting for a process to start. Initialize records settings,
 * writes a browser-emulation registry value and starts a background thread. That thread adds one
 * browser every 500 ms while growing, stops at seven pooled browsers and resumes below three.
 * GetBrowser takes the oldest pooled browser of the default type if its window is still alive, and
 * otherwise starts a host synchronously. Browsers handed out are tracked in m_ActiveBrowsers so
 * End can dispose them along with the pool. m_BrList serves as the lock for both lists, which are
 * shared between the grow thread and callers.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Solvelin.AIEBrowser
{
    public class aiefarm
    {
        /// <summary>
        /// Only IE_VER9 is used here, written as the DWORD 9000.
        /// </summary>
        public enum IEVERSION
        {
            IE_VER9 = 9000,
            IE_VER8 = 8000,
            IE_VER7 = 7000,
        }

        /// <summary>
        /// Created when the type is initialised, but started only by the first Initialize call.
        /// </summary>
        static Thread m_GrowThread = new Thread(new ThreadStart(GrowBrowsers));
        static bool m_Initialized = false;
        /// <summary>
        /// Passed to every new browser, so pooled browsers navigate as soon as they are created.
        /// </summary>
        static string m_InitialUrl = String.Empty;
        /// <summary>
        /// The type the pool is filled with; requests for any other type bypass the pool.
        /// </summary>
        static BROWSER_TYPE m_BrowserType = BROWSER_TYPE.IEXPLORER;
        static Color m_BackgroundColor = Color.Black;
        /// <summary>
        /// Reactivated after each host window is found.
        /// </summary>
        static Form m_ActiveForm;
        static List<aiebrowser> m_BrList = new List<aiebrowser>();
        static List<aiebrowser> m_ActiveBrowsers = new List<aiebrowser>();
        /// <summary>
        /// Read and written only by the grow thread.
        /// </summary>
        static bool growing = true;
        /// <summary>
        /// Matched exactly against window titles by GetExplWindow; the second label is used for
        /// both Chrome types.
        /// </summary>
        public static string AIEWindowText = "aiehost.exe";
        public static string ChromeWindowText = "achromehost.exe";

        static aiefarm()
        {
            // An empty path makes Path.Combine return the bare name, so File.Exists checks it
            // relative to the current directory.
            AIEHostPath = String.Empty;
            AIEHostName = "aiehost.exe";
            ChromeHostPath = "chrome";
            ChromeHostName = "achromehost.exe";
            ChromeNewHostPath = "chromenew";
            ChromeNewHostName = "achromehost.exe";
        }

        public static void SetActiveForm(Form f)
        {
            m_ActiveForm = f;
        }
        /// <summary>
        /// Affects hosts started afterwards; Initialize overwrites it with its bcolor argument, or
        /// with black when that is null.
        /// </summary>
        public static void SetBackgroundColor(Color c)
        {
            m_BackgroundColor = c;
        }
        /// <summary>
        /// Only the first call has any effect. A null name argument keeps the current host name.
        /// </summary>
        public static void Initialize(string initial_url = "", BROWSER_TYPE btype = BROWSER_TYPE.IEXPLORER,
                                      string chromeName = null, string chromeNewName = null, string ieName= null, Color? bcolor = null)
        {
            if (m_Initialized)
                return;
            m_BrowserType = btype;

            if(chromeName != null)
                ChromeHostName = chromeName;
            if (chromeNewName != null)
                ChromeNewHostName = chromeNewName;
            if (ieName != null)
                AIEHostName = ieName;

            m_BackgroundColor = bcolor ?? Color.Black;

            m_Initialized = true;
            m_InitialUrl = initial_url;

            String subKey = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
            try
            {
                // The value is named after AIEHostName and is written whatever the browser type;
                // any failure is ignored.
                Registry.SetValue(subKey, AIEHostName, IEVERSION.IE_VER9, RegistryValueKind.DWord);
            }
            catch { }
            m_GrowThread.IsBackground = true;
            m_GrowThread.Name = "GrowThread";
            m_GrowThread.Start();
        }
        /// <summary>
        /// Both lists are copied under the lock and disposed outside it; each Dispose sends Close
        /// to its host.
        /// </summary>
        public static void End()
        {
            List<aiebrowser> browsers;
            lock (m_BrList)
            {
                browsers = new List<aiebrowser>(m_BrList);
                browsers.AddRange(m_ActiveBrowsers);
            }

            foreach (aiebrowser br in browsers)
            {
                br.Dispose();
            }
        }
        /// <summary>
        /// Hysteresis: starting with growing true, one browser is added per pass until the count
        /// reaches 7. GetBrowser then drains the pool, and when it drops to 2, growing turns back
        /// on. A pass can take up to 10 s plus the 500 ms sleep when a host is slow to appear.
        /// </summary>
        private static void GrowBrowsers()
        {
            while (true)
            {
                if (growing)
                    DoGrow(1);

                if (m_BrList.Count >= 7)
                    growing = false;
                else if (m_BrList.Count < 3)
                    growing = true;

                Thread.Sleep(500);
            }
        }

        private static void DoGrow(int count)
        {
            for (int ix = 0; ix < count; ix++)
            {
                aiebrowser aie = GetBrowserInternal(m_BrowserType);
                // Stops at the first failed start; the grow loop tries again on its next pass.
                if (aie == null) return;
                lock (m_BrList)
                {
                    m_BrList.Add(aie);
                }
            }
        }

        private static aiebrowser GetBrowserInternal(BROWSER_TYPE btype)
        {
            IntPtr hwnd = CreateNewAieProcess(btype);
            if (hwnd == IntPtr.Zero)
                return null;

            return new aiebrowser(hwnd, m_InitialUrl, btype);
        }
        public static aiebrowser GetBrowser(Form activeForm)
        {
            return GetBrowser(activeForm, m_BrowserType);
        }
        /// <summary>
        /// The pool is used only when btype matches the pool's type. Its oldest entry is removed;
        /// if that entry's window has died, it is dropped and a new host is started instead. The
        /// process start runs outside the lock so the grow thread is not held up, and null is
        /// returned if the start fails.
        /// </summary>
        public static aiebrowser GetBrowser(Form activeForm, BROWSER_TYPE btype)
        {
            SetActiveForm(activeForm);
            lock (m_BrList)
            {
                if (m_BrowserType == btype && m_BrList.Count > 0)
                {
                    aiebrowser br = m_BrList[0];
                    m_BrList.RemoveAt(0);
                    if (br.IsValidWindow)
                    {
                        m_ActiveBrowsers.Add(br);
                        return br;
                    }
                }
            }
            aiebrowser new_br = GetBrowserInternal(btype);
            // A browser started here is handed out too, so End disposes it as well.
            lock (m_BrList)
            {
                if (new_br != null)
                    m_ActiveBrowsers.Add(new_br);
            }
            return new_br;

        }

        public static string AIEHostPath { get; set; }
        public static string AIEHostName { get; set; }
        public static string ChromeHostPath { get; set; }
        public static string ChromeHostName { get; set; }
        public static string ChromeNewHostPath { get; set; }
        public static string ChromeNewHostName { get; set; }
        public enum BROWSER_TYPE
        {
            IEXPLORER = 0,
            CHROME = 1,
            CHROME_NEW = 2,
        }
        /// <summary>
        /// IEXPLORER uses the AIE name and path, CHROME and CHROME_NEW their own; a missing
        /// executable returns zero before anything is started.
        /// </summary>
        private static IntPtr CreateNewAieProcess(BROWSER_TYPE btype)
        {
            string name = AIEHostName;
            string path = AIEHostPath;
            if(btype == BROWSER_TYPE.CHROME)
            {
                name = ChromeHostName;
                path = ChromeHostPath;
            }
            if (btype == BROWSER_TYPE.CHROME_NEW)
            {
                name = ChromeNewHostName;
                path = ChromeNewHostPath;
            }

            IntPtr hwnd = IntPtr.Zero;
            Process p = new Process();
            p.StartInfo = new ProcessStartInfo(name);
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            string fullpath = Path.Combine(path, name);
            if (!File.Exists(fullpath))
                return IntPtr.Zero;
            p.StartInfo.FileName = fullpath;
            // The background colour goes on the command line in HTML form, for example "Black" for
            // Color.Black or "#FF0000" for a custom red.
            p.StartInfo.Arguments = ColorTranslator.ToHtml(m_BackgroundColor);
            p.Start();

            Stopwatch sw = new Stopwatch();
            sw.Start();
            do
            {
                Thread.Sleep(10);
                // Polls every 10 ms for the host's labelled window and gives up after 10 s. The
                // started process is then ended, so no host is left running without a browser.
                if (sw.ElapsedMilliseconds > 10000)    // 10 second timeout.
                {
                    if (!p.HasExited)
                        p.Kill();
                    p.Dispose();
                    return IntPtr.Zero;
                }

                hwnd = GetExplWindow(p, btype);
            }
            while (hwnd == IntPtr.Zero);
            sw.Stop();
            // Disposing the Process object only releases its handle; the host keeps running.
            p.Dispose();
            ActivateOnGuiThread();
            return hwnd;
        }

        //--------------------------------------------------------------------------------
        private static void ActivateOnGuiThread()
        {
            // Does nothing when no form is set or the form is disposed. From another thread it
            // re-queues itself through BeginInvoke, so Activate always runs on the form's thread.
            if (m_ActiveForm == null || m_ActiveForm.IsDisposed)
                return;
            if (m_ActiveForm.InvokeRequired)
            {
                Action a = () => ActivateOnGuiThread();
                m_ActiveForm.BeginInvoke(a);
            }
            else
                m_ActiveForm.Activate();
        }

        /// <summary>
        /// Keys.Capital is 20 and the arrows are 37 to 40. For example, 20 returns false, 37 (Left)
        /// returns false and 65 (A) returns true.
        /// </summary>
        public static bool IsKeyPassable(int code)
        {
            // Keys with codes up to Caps Lock and the four arrow keys are not passed on. All
            // others are.
            if (code > (int)Keys.Capital && code != (int)Keys.Left && code != (int)Keys.Right && code != (int)Keys.Up && code != (int)Keys.Down)
                return true;
            return false;
        }
        /// <summary>
        /// Looks for a window titled with the label matching the type. When one is found, it gets
        /// the tool-window extended style, which keeps it off the taskbar.
        /// </summary>
        private static IntPtr GetExplWindow(Process p, BROWSER_TYPE btype)
        {
            string label = AIEWindowText;
            if (btype != BROWSER_TYPE.IEXPLORER)
                label = ChromeWindowText;

            foreach (ProcessThread t in p.Threads)
            {
                foreach (IntPtr id in Win32.GetThreadWindows(t.Id))
                {
                    string text = Win32.GetText(id);
                    if (text == label)
                    {
                        int style = Win32.GetWindowLong(id, Win32.GWL_EXSTYLE);
                        style |= 0x00000080;    // WS_EX_TOOLWINDOW
                        Win32.SetWindowLong(id, Win32.GWL_EXSTYLE, style);

                        return id;
                    }
                }
                return IntPtr.Zero;
            }
            return IntPtr.Zero;
        }
    }
}
