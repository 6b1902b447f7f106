/*
 * Main recorder window. A toolbar clears browser data through the control panel, starts and stops
 * the proxy on port 8889, saves sessions to a .saz archive and shows diagnostics. A checkbox hands
 * the proxy a decryption certificate. Proxy threads report each finished session, and the count
 * label is updated on the UI thread. Closing asks to save whenever more sessions exist than the
 * last save wrote.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using LOCSTRINGS;

namespace FiddlerCap2
{
    class frmMain : Form
    {
        /// <summary>
        /// The capture port is fixed, so Start throws if another process already holds it.
        /// </summary>
        const int Port = 8889;
        readonly CaptureProxy proxy = new CaptureProxy();
        readonly Button btnCapture;
        readonly CheckBox cbDecrypt = new CheckBox { Text = "Decrypt HTTPS traffic", AutoSize = true };
        readonly Label lblCount = new Label { AutoSize = true };
        readonly StatusBar sbStatus = new StatusBar { Text = Resources.STATUS_MODE_CAPTURESTOPPED };
        bool capturing;
        /// <summary>
        /// Number of sessions written by the last successful save, which OnFormClosing compares
        /// against.
        /// </summary>
        int saved;

        public frmMain()
        {
            Text = "FiddlerCap Web Recorder";
            Size = new Size(640, 480);
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(new Control[]
            {
                NewButton("Clear Cache", delegate { Clear(Resources.STATUS_CLEAR_CACHE, 8); }),
                NewButton("Clear Cookies", delegate { Clear(Resources.STATUS_CLEAR_COOKIES, 2); }),
                btnCapture = NewButton("Start Capture", delegate { ToggleCapture(); }),
                NewButton("Save Capture", delegate { Save(); }),
                NewButton("About", delegate { ShowAbout(); }),
                cbDecrypt,
                lblCount
            });
            // The filling browser is added before the bar and status bar, so docking gives those
            // edges their space and the browser takes the rest.
            Controls.Add(new WebBrowser { Dock = DockStyle.Fill, DocumentText = Resources.HTML_FIRSTPAGE_INSTRUCTIONS });
            Controls.Add(bar);
            Controls.Add(sbStatus);
            cbDecrypt.CheckedChanged += delegate { ToggleDecrypt(); };
            // SessionCompleted fires on proxy handler threads. BeginInvoke moves the label update
            // to the UI thread without blocking the handler.
            proxy.SessionCompleted += delegate { BeginInvoke((Action)ShowCount); };
            FormClosed += delegate { proxy.Stop(); };
            ShowCount();
        }

        static Button NewButton(string text, EventHandler click)
        {
            Button b = new Button { Text = text, AutoSize = true };
            b.Click += click;
            return b;
        }

        string Mode => capturing ? Resources.STATUS_MODE_CAPTURE : Resources.STATUS_MODE_CAPTURESTOPPED;

        void ShowCount() => lblCount.Text = string.Format(Resources.MAIN_CAPTURECOUNT, proxy.Sessions.Count);

        void ShowStatus(string text)
        {
            sbStatus.Text = text;
            sbStatus.Refresh();
        }

        void ToggleCapture()
        {
            // The flag only flips after Start returns, so if Start throws, the button and status
            // stay unchanged. Sessions survive a stop and restart.
            if (capturing) proxy.Stop(); else proxy.Start(Port);
            capturing = !capturing;
            btnCapture.Text = capturing ? "Stop Capture" : "Start Capture";
            ShowStatus(Mode);
        }

        void ToggleDecrypt()
        {
            if (cbDecrypt.Checked)
                MessageBox.Show(Resources.MSG_HTTPSMismatch_Explain_P1 + "\n\n" + Resources.MSG_HTTPSMismatch_Explain_P2 + "\n\n" + Resources.MSG_HTTPSMismatch_Explain_P3, Resources.MSG_HTTPSMismatch_TITLE);
            // The certificate is loaded from the application folder each time the box is checked.
            // Only CONNECT requests handled after the change see the new value.
            proxy.DecryptCert = cbDecrypt.Checked ? new X509Certificate2(Path.Combine(Application.StartupPath, "FiddlerCap.pfx")) : null;
        }

        void Clear(string status, int flag)
        {
            ShowStatus(status);
            // The flag is passed unchanged to ClearMyTracksByProcess. The UI thread waits for
            // rundll32 to exit, so the status text stays visible until then.
            Process.Start("rundll32.exe", "InetCpl.cpl,ClearMyTracksByProcess " + flag).WaitForExit();
            ShowStatus(Mode);
        }

        bool Save()
        {
            if (proxy.Sessions.Count == 0)
            {
                MessageBox.Show(Resources.ERR_NOTHINGCAPTURED, Resources.ERR_NOTHINGCAPTURED_TITLE);
                return false;
            }
            SaveFileDialog dlg = new SaveFileDialog { Filter = "Session Archive Zip (*.saz)|*.saz" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return false;
            ShowStatus(Resources.STATUS_MODE_SAVING);
            // Recording the count makes later sessions count as unsaved. For example, 5 saved and
            // then 2 more captured gives 7 > 5, so closing prompts again.
            saved = proxy.Save(dlg.FileName);
            ShowStatus(Mode);
            MessageBox.Show(string.Format(Resources.MSG_SAVED_P1, dlg.FileName), Resources.MSG_SAVED_TITLE);
            return true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (proxy.Sessions.Count > saved)
            {
                DialogResult r = MessageBox.Show(Resources.PROMPT_SAVEFIRST_P1, Resources.PROMPT_SAVEFIRST_TITLE, MessageBoxButtons.YesNoCancel);
                // Cancel keeps the form open. Yes saves first and also keeps it open if the save
                // dialog is dismissed. No closes without saving.
                e.Cancel = r == DialogResult.Cancel || r == DialogResult.Yes && !Save();
            }
            base.OnFormClosing(e);
        }

        void ShowAbout()
        {
            Uri site = new Uri("http://www.example.com/");
            // GetProxy returns the probe URI itself when no gateway applies, which is shown as
            // "none"; otherwise the gateway's host:port is shown.
            Uri gateway = WebRequest.GetSystemWebProxy().GetProxy(site);
            MessageBox.Show("FiddlerCap " + Application.ProductVersion + "\n\n"
                + string.Format(Resources.ABOUTBOX_PORT, Port) + "\n"
                + string.Format(Resources.ABOUTBOX_GATEWAY, gateway == site ? "none" : gateway.Authority) + "\n"
                + string.Format(Resources.ABOUTBOX_CONNECTION, NetworkInterface.GetIsNetworkAvailable()) + "\n"
                + string.Format(Resources.ABOUTBOX_MEMORY, Process.GetCurrentProcess().WorkingSet64 / 1048576) + "\n\n"
                + Resources.ABOUTBOX_TRANSLATORNAME, "About FiddlerCap");
        }
    }
}
