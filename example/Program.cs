/*
 * Runs one browser from the farm inside a form, taking the host folder from the first argument.
 * The form's title follows the browser's address, and closing the form ends the farm.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Solvelin.AIEBrowser;

namespace Solvelin.AIEBrowser.Example
{
    // Shows one pooled browser in a form: example.exe HOSTFOLDER
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // With no argument the path is empty, and Path.Combine in the error message then gives
            // just the host name.
            aiefarm.AIEHostPath = args.Length > 0 ? args[0] : String.Empty;
            aiefarm.Initialize("about:blank");

            Form form = new Form();
            aiebrowser browser = aiefarm.GetBrowser(form);
            // Null means no browser was obtained, for example when the host executable is not in
            // the folder.
            if (browser == null)
            {
                Console.WriteLine("No browser: no host program at " + Path.Combine(aiefarm.AIEHostPath, aiefarm.AIEHostName));
                return;
            }
            browser.Dock = DockStyle.Fill;
            form.Controls.Add(browser);
            browser.AddressChanged += e => form.Text = e.Url;
            // The farm is ended only when this form closes.
            form.FormClosed += (sender, e) => aiefarm.End();
            Application.Run(form);
        }
    }
}
