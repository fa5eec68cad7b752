/*
 * Carries a command, or a host notification, in a few general-purpose slots. Each factory sets
 * Command and fills only the slots its command uses, leaving the rest at their defaults. ToXml and
 * FromXml turn a message into text and back through one shared serializer. The text is what
 * travels in WM_COPYDATA.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Solvelin.AIEBrowser
{
    // A command to the host or a notification from it, sent as XML in WM_COPYDATA.
    public class iemessage
    {
        public enum Op
        {
            Notify,
            RegisterOwner,
            RegisterParent,
            Navigate,
            EvalScript,
            GoBack,
            GoForward,
            Refresh,
            ShowDevTools,
            SetContextMenuStrip,
            KeepAlive,
            Close,
        }

        public enum Notification
        {
            AddressChanged,
            AddressChanging,
            MenuItemClicked,
            FKeyDown,
            HTMLNotify,
        }

        /// <summary>
        /// Built once and shared by ToXml and FromXml, so the serializer is not rebuilt for each
        /// message.
        /// </summary>
        private static readonly XmlSerializer m_Serializer = new XmlSerializer(typeof(iemessage));

        /// <summary>
        /// An unset Command is Notify, the first member, so a plain new iemessage reads as a
        /// notification.
        /// </summary>
        public Op Command { get; set; }
        public Notification NotifyCode { get; set; }
        public string StrParam { get; set; }
        public int IntParam { get; set; }
        /// <summary>
        /// A long, so a 64-bit window handle fits. The tests use a value above 32 bits.
        /// </summary>
        public long LongParam { get; set; }
        public List<string> StrList { get; set; }

        public static iemessage RegisterOwner(int pid)
        {
            return new iemessage { Command = Op.RegisterOwner, IntParam = pid };
        }
        // The panel handle goes in LongParam and its background colour, as ARGB, in IntParam.
        public static iemessage RegisterParent(long hwnd, int argb)
        {
            return new iemessage { Command = Op.RegisterParent, LongParam = hwnd, IntParam = argb };
        }
        public static iemessage NavigateCommand(string url)
        {
            return new iemessage { Command = Op.Navigate, StrParam = url };
        }
        public static iemessage EvalScript(string script)
        {
            return new iemessage { Command = Op.EvalScript, StrParam = script };
        }
        public static iemessage GoBack()
        {
            return new iemessage { Command = Op.GoBack };
        }
        public static iemessage GoForward()
        {
            return new iemessage { Command = Op.GoForward };
        }
        public static iemessage Refresh()
        {
            return new iemessage { Command = Op.Refresh };
        }
        public static iemessage ShowDevTools()
        {
            return new iemessage { Command = Op.ShowDevTools };
        }
        // Carries the item texts in order, so the host can show them and answer with
        // MenuItemClicked.
        public static iemessage SetContextMenuStrip(ContextMenuStrip cm)
        {
            iemessage msg = new iemessage { Command = Op.SetContextMenuStrip, StrList = new List<string>() };
            // Texts are added in the menu's item order, so a position in StrList matches an item
            // index. A menu with no items gives an empty list.
            foreach (ToolStripItem item in cm.Items)
                msg.StrList.Add(item.Text);
            return msg;
        }
        public static iemessage KeepAlive()
        {
            return new iemessage { Command = Op.KeepAlive };
        }
        public static iemessage Close()
        {
            return new iemessage { Command = Op.Close };
        }

        /// <summary>
        /// StringWriter reports UTF-16, so the XML declaration names utf-16. This matches the
        /// UTF-16 text sent by SendWindowsStringMessage.
        /// </summary>
        public string ToXml()
        {
            using (StringWriter writer = new StringWriter())
            {
                m_Serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }
        public static iemessage FromXml(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                // Malformed or foreign XML makes Deserialize throw InvalidOperationException.
                return (iemessage)m_Serializer.Deserialize(reader);
            }
        }
    }
}
