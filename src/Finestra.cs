/*
 * Builds a fixed-size setup dialog that collects a program folder and a database path, then runs
 * an Installatore on a background thread. Aggiorna re-checks the folder each time its text
 * changes. If NCCServer.exe is already there, it fills the database box from config.ini, locks
 * that box and switches the button to update mode. Installa validates the input, stores the
 * Installatore in inst, disables the inputs and starts a worker thread. The worker streams
 * progress through Scrivi and hands the final outcome back to the UI thread with BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace NCCSetup
{
    internal class Finestra : Form
    {
        private TextBox txtCartella, txtDb, txtLog;
        private CheckBox chkDesk, chkApri;
        private Button btnInstalla, btnChiudi;
        private Label lblStato;
        /// <summary>
        /// Set from the start of a run. It is cleared only on failure, so after a success it stays
        /// set and the next click on the main button closes the form.
        /// </summary>
        private Installatore inst;

        public Finestra()
        {
            Text = Programma.TITOLO + " " + Programma.VERSIONE;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(620, 520);
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.White;
            // Any failure to extract the icon is swallowed, and the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Panel ban = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Color.FromArgb(17, 26, 51) };
            ban.Controls.Add(new Label { Text = Programma.NOME, ForeColor = Color.White, Font = new Font("Segoe UI", 16f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 10) });
            ban.Controls.Add(new Label { Text = "Versione " + Programma.VERSIONE + "  ·  Zenrelin di Rossi Luca && C. Sas", ForeColor = Color.FromArgb(200, 208, 225), AutoSize = true, Location = new Point(22, 46) });
            Controls.Add(ban);
            // Running vertical offset for the stacked rows. Each folder or database block adds 62
            // and the checkbox row adds 32, giving 90, 152, 214 and then 246 for the log box, with
            // the status label at 246 + 198 = 444.
            int y = 90;
            Controls.Add(new Label { Text = "Cartella del programma", Location = new Point(20, y), AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            txtCartella = new TextBox { Location = new Point(20, y + 22), Width = 480, Text = "C:\\Gestione_Servizi\\NCC_Web" };
            Button bf = new Button { Text = "Sfoglia...", Location = new Point(508, y + 20), Width = 92, Height = 27 };
            bf.Click += delegate { Sfoglia(txtCartella, true); };
            Controls.Add(txtCartella); Controls.Add(bf);
            y += 62;
            Controls.Add(new Label { Text = "Database (se esiste già non viene toccato, altrimenti ne viene creato uno vuoto)", Location = new Point(20, y), AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            txtDb = new TextBox { Location = new Point(20, y + 22), Width = 480, Text = "C:\\Gestione_Servizi\\Database_NCC.mdb" };
            Button bd = new Button { Text = "Sfoglia...", Location = new Point(508, y + 20), Width = 92, Height = 27 };
            bd.Click += delegate { Sfoglia(txtDb, false); };
            Controls.Add(txtDb); Controls.Add(bd);
            y += 62;
            chkDesk = new CheckBox { Text = "Collegamento sul desktop", Location = new Point(20, y), AutoSize = true, Checked = true };
            chkApri = new CheckBox { Text = "Apri il programma al termine", Location = new Point(250, y), AutoSize = true, Checked = true };
            Controls.Add(chkDesk); Controls.Add(chkApri);
            y += 32;
            txtLog = new TextBox
            {
                Location = new Point(20, y), Size = new Size(580, 190),
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(246, 247, 249), Font = new Font("Consolas", 8.5f)
            };
            Controls.Add(txtLog);
            lblStato = new Label { Location = new Point(20, y + 198), Size = new Size(380, 40), ForeColor = Color.FromArgb(90, 98, 112) };
            Controls.Add(lblStato);
            btnInstalla = new Button { Text = "Installa", Location = new Point(410, 470), Size = new Size(100, 32), BackColor = Color.FromArgb(17, 26, 51), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnChiudi = new Button { Text = "Annulla", Location = new Point(518, 470), Size = new Size(82, 32) };
            btnInstalla.Click += delegate { Installa(); };
            btnChiudi.Click += delegate { Close(); };
            Controls.Add(btnInstalla); Controls.Add(btnChiudi);
            AcceptButton = btnInstalla;
            // Runs once before the TextChanged handler is attached, so the default folder is
            // evaluated at startup; after that it runs on every edit of the folder text.
            Aggiorna();
            txtCartella.TextChanged += delegate { Aggiorna(); };
        }

        private void Aggiorna()
        {
            string cartella = txtCartella.Text.Trim();
            bool esiste = false;
            // Half-typed or malformed paths can make Path.Combine or File.Exists throw; any
            // exception counts as not installed.
            try { esiste = File.Exists(Path.Combine(cartella, "NCCServer.exe")); } catch { }
            if (esiste)
            {
                string ver = Installatore.VersioneInstallata(cartella);
                string dbIni = Installatore.ValoreIni(Path.Combine(cartella, "config.ini"), "database");
                // The database box is overwritten only when config.ini yields a value; otherwise
                // its previous text stays, but the box is still disabled.
                if (dbIni != null) txtDb.Text = dbIni;
                txtDb.Enabled = false;
                // Uses ver.Length directly, so VersioneInstallata must return a non-null string;
                // an empty string drops the version from the message.
                lblStato.Text = "Programma già installato" + (ver.Length > 0 ? " (versione " + ver + ")" : "") + ": verrà aggiornato alla " + Programma.VERSIONE + ". Database, configurazione, licenza e dispositivi restano invariati.";
                btnInstalla.Text = "Aggiorna";
            }
            else
            {
                // Re-enables the database box once the folder no longer points at an existing
                // install.
                txtDb.Enabled = true;
                lblStato.Text = "Al primo avvio viene chiesto il codice licenza (prova o definitiva) fornito da Zenrelin. Serve la connessione a Internet.";
                btnInstalla.Text = "Installa";
            }
        }

        private void Sfoglia(TextBox t, bool cartella)
        {
            if (cartella)
            {
                FolderBrowserDialog d = new FolderBrowserDialog { Description = "Cartella in cui installare il programma" };
                d.SelectedPath = Directory.Exists(t.Text) ? t.Text : "C:\\";
                d.ShowNewFolderButton = true;
                // NCC_Web is appended unless the chosen folder already ends with that name,
                // compared case-insensitively. Picking D:\Apps gives D:\Apps\NCC_Web, while
                // D:\Apps\ncc_web is kept as is.
                using (d) if (d.ShowDialog(this) == DialogResult.OK)
                        t.Text = d.SelectedPath.EndsWith("NCC_Web", StringComparison.OrdinalIgnoreCase)
                            ? d.SelectedPath : Path.Combine(d.SelectedPath, "NCC_Web");
            }
            else
            {
                // OverwritePrompt is off because choosing an existing database is a normal case
                // here, not an overwrite.
                SaveFileDialog d = new SaveFileDialog
                {
                    Title = "Database del programma (esistente o nuovo)", Filter = "Database Access (*.mdb)|*.mdb",
                    OverwritePrompt = false,
                    FileName = Path.GetFileName(t.Text)
                };
                // Falls back to C:\ when the directory part of the current path does not exist.
                d.InitialDirectory = Directory.Exists(Path.GetDirectoryName(t.Text)) ? Path.GetDirectoryName(t.Text) : "C:\\";
                using (d) if (d.ShowDialog(this) == DialogResult.OK) t.Text = d.FileName;
            }
        }

        private void Scrivi(string s)
        {
            // The worker thread calls this as its progress callback. BeginInvoke re-posts the same
            // call onto the UI thread without blocking the worker.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Scrivi), s); return; }
            txtLog.AppendText(s + Environment.NewLine);
        }

        private void Installa()
        {
            // A set inst here means a finished successful run, with the button showing Fine, so
            // the click closes the form.
            if (inst != null) { Close(); return; }
            string cartella = txtCartella.Text.Trim();
            string db = txtDb.Text.Trim();
            // Rejects relative paths and anything shorter than four characters. C:\ has three
            // characters and fails, while C:\a passes.
            if (cartella.Length < 4 || !Path.IsPathRooted(cartella)) { MessageBox.Show(this, "Cartella del programma non valida.", Text); return; }
            if (!db.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase) && !db.EndsWith(".accdb", StringComparison.OrdinalIgnoreCase))
            { MessageBox.Show(this, "Il database deve essere un file .mdb.", Text); return; }
            inst = new Installatore { Cartella = cartella, Database = db, Collegamento = chkDesk.Checked };
            // Disables every top-level text box, check box and button except Chiudi, including
            // both browse buttons; the log box is the only one left enabled.
            foreach (Control c in Controls)
                if (c is TextBox || c is CheckBox || (c is Button && c != btnChiudi)) c.Enabled = (c == txtLog);
            // Chiudi is disabled separately, so the dialog cannot be closed while the worker runs.
            btnChiudi.Enabled = false;
            UseWaitCursor = true;
            // Captured on the UI thread at click time, so the completion callback does not have to
            // read the check box later.
            bool apri = chkApri.Checked;
            new Thread(delegate ()
            {
                string err = null;
                // Any exception ends the run and becomes the error text; access-denied errors get
                // their own prefix.
                try { inst.Esegui(Scrivi); }
                catch (UnauthorizedAccessException ue) { err = "Permesso negato: " + ue.Message; }
                catch (Exception ex) { err = ex.Message; }
                // Every outcome update, on success or failure, runs on the UI thread.
                BeginInvoke(new Action(delegate ()
                {
                    UseWaitCursor = false;
                    btnChiudi.Enabled = true;
                    btnChiudi.Text = "Chiudi";
                    if (err != null)
                    {
                        Scrivi("ERRORE: " + err);
                        lblStato.Text = "Installazione non riuscita. Il database non è stato toccato.";
                        lblStato.ForeColor = Color.FromArgb(180, 35, 24);
                        // Clearing inst makes the next click start a fresh attempt instead of
                        // closing the form.
                        inst = null;
                        btnInstalla.Enabled = true;
                        btnInstalla.Text = "Riprova";
                    }
                    else
                    {
                        // Aggiornamento and Porta are read from the finished Installatore to
                        // choose the message and build the local address.
                        lblStato.Text = (inst.Aggiornamento ? "Aggiornamento completato." : "Installazione completata.")
                            + " Indirizzo da questo PC: http://localhost:" + inst.Porta + "/";
                        lblStato.ForeColor = Color.FromArgb(31, 138, 76);
                        btnInstalla.Enabled = true;
                        btnInstalla.Text = "Fine";
                        if (apri)
                        {
                            // Waits 2.5 seconds, then opens the default handler for the local
                            // address; any failure to launch it is ignored.
                            Thread.Sleep(2500);
                            try { Process.Start("http://localhost:" + inst.Porta + "/"); } catch { }
                        }
                    }
                }));
            }) { IsBackground = true }.Start();
        }
    }
}
