/*
 * Hosts a window owned by a separate host process inside a WinForms panel, and drives that process
 * by sending it iemessage objects serialized with ToXml. The constructor registers this process as
 * owner and queues the first navigation. When the panel's handle is created, SetupBrowser strips
 * the window's frame, makes it a child of the panel, sizes and shows it, reports the panel handle
 * and colour, and starts the keep-alive thread. Replies arrive as WM_COPYDATA and are decoded and
 * routed to specific events or to the catch-all aieMessageReceived event. The m_Closing flag is
 * shared by the UI thread and the keep-alive thread and stops all outgoing traffic once Dispose
 * has run.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;


namespace Solvelin.AIEBrowser
{
    //-----CLASS----------------------------------------------------------------------

    // Panel owning child browser process control.
    public class aiebrowser : Panel
    {
        /// <summary>
        /// Signature shared by every event of the panel; the argument carries both the panel and
        /// the decoded message.
        /// </summary>
        public delegate void aieBrowserMessageHandler(aieBrowserEventArgs e);

        //--------------------------------------------------------------------------------

        private const int KeepAliveInterval = 5000;
        /// <summary>
        /// Handle of the host's window; stays zero when the parameterless constructor is used.
        /// </summary>
        private IntPtr m_aieHwnd = IntPtr.Zero;
        /// <summary>
        /// Created in the constructor but started only by SetupBrowser, so keep-alives begin after
        /// the window has been reparented.
        /// </summary>
        private Thread m_KeepAlive = null;
        /// <summary>
        /// Makes SetupBrowser run at most once, even if HandleCreated fires again after a handle is
        /// recreated.
        /// </summary>
        private bool m_SetupDone = false;

        // Constructor.
        public aiebrowser()
        {
            // Only sets paint styles: no host window, no HandleCreated subscription and no
            // keep-alive thread are set up here.
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }
        /// <summary>
        /// Messages sent here go out before the panel has a handle, so the host receives its owner
        /// and first URL while still a top-level window.
        /// </summary>
        public aiebrowser(IntPtr aieHwnd, string initial_url, aiefarm.BROWSER_TYPE btype)
        {
            m_aieHwnd = aieHwnd;
            BrowserType = btype;

            this.BackColor = Color.Green;
            // Setup waits for the handle because SetParent and RegisterParent both need
            // this.Handle.
            this.HandleCreated += new EventHandler(aiebrowser_HandleCreated);

            // Passes this process's id so the host knows which process owns it.
            AIESendMessage(iemessage.RegisterOwner(Process.GetCurrentProcess().Id));

            m_KeepAlive = new Thread(this.KeepAlive);
            // A background thread does not keep the application alive at exit.
            m_KeepAlive.IsBackground = true;

            if(!String.IsNullOrEmpty(initial_url))
                this.Navigate(initial_url);
        }
        public aiefarm.BROWSER_TYPE BrowserType
        {
            get;
            protected set;
        }
        public void ShowDevTools()
        {
            AIESendMessage(iemessage.ShowDevTools());
        }
        //--------------------------------------------------------------------------------

        // Pass Navigate message to browser.
        public void Navigate(string url)
        {
            // Like every command, this is dropped silently once closing has begun or when the host
            // window no longer exists.
            AIESendMessage(iemessage.NavigateCommand(url));
        }

        public void EvalScript(string script)
        {
            AIESendMessage(iemessage.EvalScript(script));
        }

        public void GoForward() 
        {
            AIESendMessage(iemessage.GoForward());
        }
        public void GoBack()
        {
            AIESendMessage(iemessage.GoBack());
        }
        public void DoRefresh() 
        {
            AIESendMessage(iemessage.Refresh());
        }

        public void Moved()
        {
            // Resizing one pixel wider and then back gives the host two real size changes, even
            // when the panel's size is unchanged; NOMOVE keeps the window at its current position.
            Win32.SetWindowPos(m_aieHwnd, IntPtr.Zero, 0, 0, this.Width + 1, this.Height, Win32.SWP.NOZORDER | Win32.SWP.NOACTIVATE | Win32.SWP.NOMOVE);
            Win32.SetWindowPos(m_aieHwnd, IntPtr.Zero, 0, 0, this.Width, this.Height, Win32.SWP.NOZORDER | Win32.SWP.NOACTIVATE | Win32.SWP.NOMOVE);
        }

        // Pass SetContextMenuStrip message to browser.
        public void SetContextMenuStrip(ContextMenuStrip cm)
        {
            AIESendMessage(iemessage.SetContextMenuStrip(cm));
        }

        //--------------------------------------------------------------------------------
        private void SetupBrowser()
        {
            if (m_SetupDone) return;
            m_SetupDone = true;

            // The window is sized and hidden before its style is changed, so it is not seen with a
            // frame in between.
            Win32.SetWindowPos(m_aieHwnd, IntPtr.Zero, 0, 0, this.Width, this.Height, Win32.SWP.NOZORDER | Win32.SWP.NOACTIVATE| Win32.SWP.HIDEWINDOW);
            Thread.Sleep(30);
            int style = Win32.GetWindowLong(m_aieHwnd, Win32.GWL_STYLE);
            // A negative value has the top bit set, which is WS_POPUP; such styles are left as
            // they are.
            if(style >= 0)
            {
                style &= (~(Win32.WS_BORDER | Win32.WS_DLGFRAME));
                style &= (~0x00040000);    // WS_THICKFRAME
                // WS_CHILD lets SetParent embed the window as a true child of the panel.
                style |= Win32.WS_CHILD;
                Win32.SetWindowLong(m_aieHwnd, Win32.GWL_STYLE, style);
            }
            Win32.SetParent(m_aieHwnd, this.Handle);
            Win32.SetWindowPos(m_aieHwnd, IntPtr.Zero, 0, 0, this.Width, this.Height, Win32.SWP.NOZORDER | Win32.SWP.NOACTIVATE | Win32.SWP.SHOWWINDOW);

            // The panel handle travels as a 64-bit number, and the colour as a packed ARGB int.
            AIESendMessage(iemessage.RegisterParent(this.Handle.ToInt64(), this.BackColor.ToArgb()));

            m_KeepAlive.Start();
        }

        //--------------------------------------------------------------------------------
        #region Events

        private void aiebrowser_HandleCreated(object sender, EventArgs e) 
        {
            this.SetupBrowser();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            // Keeps the host window at the panel's size; before setup this resizes the still
            // top-level window.
            Win32.SetWindowPos(m_aieHwnd, IntPtr.Zero, 0, 0, this.Width, this.Height, 
                            Win32.SWP.NOZORDER | Win32.SWP.NOACTIVATE| Win32.SWP.NOMOVE);
            base.OnSizeChanged(e);
        }
        /// <summary>
        /// Left empty, along with OnPaint, because the host window covers the panel and painting
        /// underneath it would only flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }
        protected override void OnPaint(PaintEventArgs e)
        {
        }
        protected override void Dispose(bool disposing)
        {
            // Close is sent first and m_Closing is set after it, so Close is the last message sent,
            // and later calls, including the keep-alive loop, send nothing.
            if (disposing)
            {
                AIESendMessage(iemessage.Close());
                m_Closing = true;
                // The host window is hidden and then detached before base.Dispose destroys the
                // panel handle it is parented to; when disposing is false, none of this runs.
                Win32.SetWindowPos(m_aieHwnd, IntPtr.Zero, 0, 0, 0, 0, Win32.SWP.HIDEWINDOW);
                Win32.SetParent(m_aieHwnd, IntPtr.Zero);
            }

            base.Dispose(disposing);
        }
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // Only WM_COPYDATA is consumed here and is not passed on to base.WndProc.
            switch (m.Msg)
            {
                case Win32.WM_COPYDATA:
                    Win32.COPYDATASTRUCT cm = (Win32.COPYDATASTRUCT)m.GetLParam(typeof(Win32.COPYDATASTRUCT));
                    // The payload is decoded with iemessage.FromXml and dispatched on the UI
                    // thread.
                    ProcessRemoteMessage(iemessage.FromXml(cm.lpData));
                    break;

                default:
                    base.WndProc(ref m);
                    break;
            }
        }
        /// <summary>
        /// AddressChanged, AddressChanging and MenuItemClicked raise their own event and then
        /// aieMessageReceived; FKeyDown and HTMLNotify return after their own event only. Any other
        /// command or notify code reaches only aieMessageReceived. For example, a Notify with
        /// AddressChanged fires AddressChanged and then aieMessageReceived with the same args
        /// object.
        /// </summary>
        private void ProcessRemoteMessage(iemessage msg)
        {
            aieBrowserEventArgs e = new aieBrowserEventArgs(this, msg);
            switch (msg.Command)
            {
                case iemessage.Op.Notify:
                    switch (msg.NotifyCode)
                    {
                        case iemessage.Notification.AddressChanged:
                            OnAddressChanged(e);
                            break;
                        case iemessage.Notification.AddressChanging:
                            OnAddressChanging(e);
                            break;
                        case iemessage.Notification.MenuItemClicked:
                            OnMenuItemClicked(e);
                            break;
                        case iemessage.Notification.FKeyDown:
                            OnFKeyDown(e);
                            return;
                        case iemessage.Notification.HTMLNotify:
                            OnHTMLNotify(e);
                            return;
                    }
                    break;
            }
            OnRemoteMessage(e);
        }

        public event aieBrowserMessageHandler AddressChanged;
        private void OnAddressChanged(aieBrowserEventArgs e)
        {
           if(AddressChanged!=null)
                AddressChanged(e);
        }

        public event aieBrowserMessageHandler AddressChanging;
        private void OnAddressChanging(aieBrowserEventArgs e)
        {
            if (AddressChanging != null)
                AddressChanging(e);
        }

        public event aieBrowserMessageHandler MenuItemClicked;
        private void OnMenuItemClicked(aieBrowserEventArgs e)
        {
            if (MenuItemClicked != null)
                MenuItemClicked(e);
        }

        public event aieBrowserMessageHandler FKeyDown;
        private void OnFKeyDown(aieBrowserEventArgs e)
        {
            if (FKeyDown != null)
                FKeyDown(e);
        }

        public event aieBrowserMessageHandler HTMLNotify;
        private void OnHTMLNotify(aieBrowserEventArgs e)
        {
            if (HTMLNotify != null)
                HTMLNotify(e);
        }

        /// <summary>
        /// Catch-all event for every message not consumed by FKeyDown or HTMLNotify.
        /// </summary>
        public event aieBrowserMessageHandler aieMessageReceived;
        private void OnRemoteMessage(aieBrowserEventArgs e)
        {
            if (aieMessageReceived != null)
                aieMessageReceived(e);
        }

        /// <summary>
        /// Sends one keep-alive at once, then one every 5000 ms. Between two sends the thread
        /// sleeps, so it may take up to 5 s to notice that closing has begun; any send in that
        /// window is dropped by AIESendMessage.
        /// </summary>
        private void KeepAlive()
        {
            AIESendMessage(iemessage.KeepAlive());
            while (!m_Closing)
            {
                Thread.Sleep(KeepAliveInterval);
                // The thread ends by itself once the host window is destroyed.
                if (!Win32.IsWindow(m_aieHwnd))
                    return;
                AIESendMessage(iemessage.KeepAlive());
            }
        }
        #endregion

        /// <summary>
        /// GetBrowser in aiefarm uses this to discard a pooled browser whose host window is gone.
        /// </summary>
        public bool IsValidWindow
        {
            get
            {
                return Win32.IsWindow(this.m_aieHwnd);
            }
        }



        //--------------------------------------------------------------------------------
        // Communications with process.
        private bool m_Closing = false;
        /// <summary>
        /// Single exit point for all outgoing messages, called from both the UI thread and the
        /// keep-alive thread.
        /// </summary>
        private void AIESendMessage(iemessage msg)
        {
            if (m_Closing)
                return;
            if (Win32.IsWindow(m_aieHwnd))
                Win32.SendWindowsStringMessage(m_aieHwnd, msg.ToXml());
        }

    }

    /// <summary>
    /// A plain class rather than an EventArgs subclass, with public fields.
    /// </summary>
    public class aieBrowserEventArgs
    {
        public aieBrowserEventArgs(aiebrowser sender, iemessage msg)
        {
            Browser = sender;
            Message = msg;
        }
        /// <summary>
        /// Never null: returns the message's StrParam, or string.Empty when the message or StrParam
        /// is null or empty.
        /// </summary>
        public string Url
        {
            get
            {
                if (Message != null && !string.IsNullOrEmpty(Message.StrParam))
                    return Message.StrParam;
                else return string.Empty;
            }
        }
        public iemessage Message;
        public aiebrowser Browser;
    }

}
