/*
 * Builds the main window from a settings collection: semicolon-separated "Origins" and "Excluded"
 * entries fill two list boxes, and each origin is also kept split on '|' for the backup run. Each
 * of the three buttons gathers the settings into a Hashtable, creates a BackUp wired to the status
 * label and tray icon, and starts it on a background thread after enabling the timer. The full and
 * differential buttons share one handler; the differential one also adds a start date read from
 * lastSync.txt. The "Ver Log" link is hidden at each start, and clicking it opens the path held in
 * its Tag.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MelteRen
{
    /// <summary>
    /// Ventana principal: muestra los origenes y excluidos de la configuracion y
    /// lanza los respaldos en un segundo Thread
    /// </summary>
    class frmMain : Form
    {
        /// <summary>
        /// Kept for the whole life of the window and read again on every click, so each run uses
        /// the collection as it is at that moment.
        /// </summary>
        NameValueCollection settings;
        internal ListBox lstOrigin = new ListBox();
        internal ListBox lstExcluded = new ListBox();
        internal Label lblStatus = new Label();
        internal LinkLabel lblLink = new LinkLabel();
        internal NotifyIcon notIcon = new NotifyIcon();
        /// <summary>
        /// Handed to BackUp under the "Timer" key; StartRun enables it on the UI thread before the
        /// worker starts.
        /// </summary>
        internal System.Windows.Forms.Timer tmrBackup = new System.Windows.Forms.Timer();
        internal Button btnBackup = new Button();
        internal Button btnDifferential = new Button();
        internal Button btnUpdate = new Button();
        /// <summary>
        /// Internal so the tests can poll IsAlive; StartRun replaces it, so it always refers to the
        /// latest run only.
        /// </summary>
        internal Thread thrBackup;
        /// <summary>
        /// One string[] per origin, in the same order as lstOrigin; LastSync reads element 1 of the
        /// first entry as that origin's destination.
        /// </summary>
        ArrayList lstOrig = new ArrayList();

        public frmMain(NameValueCollection settings)
        {
            this.settings = settings;
            Text = "MelteRen";
            ClientSize = new Size(600, 350);
            lstOrigin.SetBounds(10, 10, 580, 120);
            lstExcluded.SetBounds(10, 140, 580, 80);
            btnBackup.SetBounds(10, 230, 150, 30);
            btnBackup.Text = "Respaldar";
            btnDifferential.SetBounds(170, 230, 150, 30);
            btnDifferential.Text = "Respaldo Diferencial";
            btnUpdate.SetBounds(330, 230, 150, 30);
            btnUpdate.Text = "Actualizar Box";
            lblStatus.SetBounds(10, 270, 580, 40);
            lblLink.SetBounds(10, 320, 100, 20);
            lblLink.Text = "Ver Log";
            lblLink.Visible = false;
            Controls.AddRange(new Control[] { lstOrigin, lstExcluded, btnBackup, btnDifferential, btnUpdate, lblStatus, lblLink });
            notIcon.Icon = SystemIcons.Application;
            notIcon.Text = "MelteRen";
            notIcon.Visible = true;
            btnBackup.Click += btnBackup_Click;
            btnDifferential.Click += btnBackup_Click;
            btnUpdate.Click += btnUpdate_Click;
            lblLink.LinkClicked += lblLink_LinkClicked;
            //Crea el handle del link en este Thread, para que el Thread del respaldo lo pueda mostrar
            Load += delegate { IntPtr handle = lblLink.Handle; };
            // Disposing the tray icon on close keeps it from staying in the notification area
            // after the window is gone.
            FormClosed += delegate { notIcon.Dispose(); };
            //Origenes: origen|destino|Si o No
            foreach (string origin in Split(settings["Origins"]))
            {
                // For example, "C:\docs|D:\dest|No" is stored as {"C:\docs", "D:\dest", "No"}.
                lstOrig.Add(origin.Split('|'));
                lstOrigin.Items.Add(origin);
            }
            foreach (string excluded in Split(settings["Excluded"]))
                lstExcluded.Items.Add(excluded);
        }

        static string[] Split(string list)
        {
            // A missing key gives null, which is treated as "" and yields no entries;
            // RemoveEmptyEntries drops the empty pieces, so "a;;b;" gives two items.
            return (list ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Arma los parametros de un respaldo a partir de la configuracion
        /// </summary>
        Hashtable GetParameters()
        {
            Hashtable parameters = new Hashtable();
            // Each key is added even when it is absent from the settings, with a null value;
            // Hashtable.Add throws on a duplicate key, so this list must not repeat one.
            foreach (string key in new string[] { "showCheck", "askReadOnly", "DumpPath", "DBPath", "DelLocalFile", "FTP", "FTPu", "FTPp", "FTPdir", "BoxPath" })
                parameters.Add(key, settings[key]);
            //Bases de datos: nombre|servidor|puerto|usuario|contraseña
            ArrayList dbList = new ArrayList();
            foreach (string db in Split(settings["DBList"]))
                dbList.Add(db.Split('|'));
            // An ArrayList of string[] parts; it is empty when DBList is missing.
            parameters.Add("DBList", dbList);
            parameters.Add("Timer", tmrBackup);
            // The link itself is passed, so the worker thread sets its Tag and visibility
            // directly.
            parameters.Add("Link", lblLink);
            return parameters;
        }

        BackUp NewBackUp()
        {
            BackUp backup = new BackUp();
            // Each run gets a new BackUp, so no state carries over between runs.
            backup.lblStatus = lblStatus;
            backup.notIcon = notIcon;
            return backup;
        }

        void StartRun(ThreadStart run)
        {
            lblLink.Visible = false;
            tmrBackup.Enabled = true;
            thrBackup = new Thread(run);
            // A background thread does not keep the process alive if the window closes during a
            // run.
            thrBackup.IsBackground = true;
            thrBackup.Start();
        }

        /// <summary>
        /// Respaldo completo, o diferencial desde la fecha de lastSync.txt
        /// </summary>
        void btnBackup_Click(object sender, EventArgs e)
        {
            Hashtable parameters = GetParameters();
            // Only the differential button adds "fromDate", so BackUp receives that key for
            // differential runs only.
            if (sender == btnDifferential)
                parameters.Add("fromDate", LastSync());
            BackUp backup = NewBackUp();
            // Read on the UI thread before the delegate captures it, together with parameters and
            // backup.
            string target = settings["TargetDirectory"];
            StartRun(delegate { backup.GenerateBackup(lstOrigin, lstExcluded, lstOrig, target, target, parameters); });
        }

        /// <summary>
        /// Fecha que el ultimo respaldo diferencial escribio en lastSync.txt, en el destino del primer origen
        /// </summary>
        DateTime LastSync()
        {
            // With no origins, or no lastSync.txt in the first destination, the result is
            // DateTime.MinValue.
            if (lstOrig.Count > 0)
            {
                // Joined with a backslash: the destination "D:\dest" gives "D:\dest\lastSync.txt".
                string file = ((string[])lstOrig[0])[1] + "\\lastSync.txt";
                if (File.Exists(file))
                    return DateTime.ParseExact(File.ReadAllText(file).Trim(), "yyyy/MM/dd HH:mm:ss", null);
            }
            return DateTime.MinValue;
        }

        void btnUpdate_Click(object sender, EventArgs e)
        {
            Hashtable parameters = GetParameters();
            BackUp backup = NewBackUp();
            StartRun(delegate { backup.updateFiles(parameters); });
        }

        /// <summary>
        /// Abre el Log del ultimo respaldo
        /// </summary>
        void lblLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // With a null Tag this throws, and the catch below shows the message in the status
                // label.
                string log = Path.GetFullPath(lblLink.Tag.ToString());
                //Mono no abre un archivo con su programa asociado: lo pide a xdg-open
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    Process.Start("xdg-open", "\"" + log + "\"");
                else
                    Process.Start(log);
            }
            catch (Exception ex)
            {
                // Any failure to open the log is reported in the status label and not rethrown.
                lblStatus.Text = ex.Message;
            }
        }
    }
}
