/*
 * Checks that messages keep their arguments through XML, and that host notifications raise the
 * panel's events in order. TestBrowser builds a WM_COPYDATA in unmanaged memory the way a host
 * window would deliver it. It then passes the message straight to WndProc, so no window or host
 * process is needed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Solvelin.AIEBrowser;
using Xunit;

namespace Solvelin.AIEBrowser.Tests
{
    public class aiebrowserTests
    {
        // Exposes the protected WndProc, so a host's WM_COPYDATA can be handed to the panel.
        private class TestBrowser : aiebrowser
        {
            public void Receive(iemessage msg)
            {
                Win32.COPYDATASTRUCT cds = new Win32.COPYDATASTRUCT();
                cds.lpData = msg.ToXml();
                // Same byte count rule as SendWindowsStringMessage: UTF-16 units plus the
                // terminator, 2 bytes each.
                cds.cbData = (cds.lpData.Length + 1) * 2;
                IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32.COPYDATASTRUCT)));
                try
                {
                    // StructureToPtr also allocates an unmanaged copy of lpData. fDeleteOld is
                    // false because the block is fresh.
                    Marshal.StructureToPtr(cds, lParam, false);
                    // The handle is zero because WndProc is called directly, not through a real
                    // window.
                    Message m = Message.Create(IntPtr.Zero, Win32.WM_COPYDATA, IntPtr.Zero, lParam);
                    WndProc(ref m);
                }
                finally
                {
                    // Frees the string copy first. Once FreeHGlobal releases the block, the
                    // pointer to that copy would be lost.
                    Marshal.DestroyStructure(lParam, typeof(Win32.COPYDATASTRUCT));
                    Marshal.FreeHGlobal(lParam);
                }
            }
        }

        /// <summary>
        /// Builds a notification shaped as the host sends it: Command Notify, the code, and an
        /// optional string.
        /// </summary>
        private static iemessage Notify(iemessage.Notification code, string str)
        {
            return new iemessage { Command = iemessage.Op.Notify, NotifyCode = code, StrParam = str };
        }

        [Fact]
        public void MessagesKeepTheirArgumentsThroughXml()
        {
            // The < and & in the URL check that XML escaping round-trips.
            iemessage nav = iemessage.FromXml(iemessage.NavigateCommand("http://localhost/a?b=<c>&d").ToXml());
            Assert.Equal(iemessage.Op.Navigate, nav.Command);
            Assert.Equal("http://localhost/a?b=<c>&d", nav.StrParam);

            // The handle needs more than 32 bits, and the colour is a negative int, so both sign
            // and width must survive XML.
            iemessage parent = iemessage.FromXml(iemessage.RegisterParent(0x123456789AL, -16777216).ToXml());
            Assert.Equal(iemessage.Op.RegisterParent, parent.Command);
            Assert.Equal(0x123456789AL, parent.LongParam);
            Assert.Equal(-16777216, parent.IntParam);

            using (ContextMenuStrip cm = new ContextMenuStrip())
            {
                cm.Items.Add("Copy");
                cm.Items.Add("Paste");
                iemessage menu = iemessage.FromXml(iemessage.SetContextMenuStrip(cm).ToXml());
                Assert.Equal(iemessage.Op.SetContextMenuStrip, menu.Command);
                Assert.Equal(new List<string> { "Copy", "Paste" }, menu.StrList);
            }
        }

        [Fact]
        public void HostNotificationsRaiseTheirEvents()
        {
            // Not disposed: disposal calls user32.
            TestBrowser br = new TestBrowser();
            List<string> raised = new List<string>();
            br.AddressChanged += e => raised.Add("AddressChanged " + e.Url);
            br.FKeyDown += e => raised.Add("FKeyDown");
            br.HTMLNotify += e => raised.Add("HTMLNotify");
            br.aieMessageReceived += e => raised.Add("aieMessageReceived " + e.Message.NotifyCode);

            br.Receive(Notify(iemessage.Notification.AddressChanged, "http://localhost/"));
            // A null StrParam must not stop the event.
            br.Receive(Notify(iemessage.Notification.FKeyDown, null));
            br.Receive(Notify(iemessage.Notification.HTMLNotify, "x"));

            // The expected order has aieMessageReceived after AddressChanged, and raised for
            // AddressChanged only, not for the other two codes.
            Assert.Equal(new List<string> { "AddressChanged http://localhost/", "aieMessageReceived AddressChanged", "FKeyDown", "HTMLNotify" }, raised);
        }
    }
}
