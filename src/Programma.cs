/*
 * Installs, updates and uninstalls a local server program from a single executable. Main decides
 * what happens: "/disinstalla" uninstalls, "/s" alone runs a silent install with fixed paths, and
 * with neither the Finestra window is run. Installatore.Esegui extracts the embedded programma.zip
 * to a temporary folder. On an update it first stops the running server and backs up the old
 * programs, then copies the new files while leaving the user's own files in place. It creates
 * config.ini and an empty database only if they are missing, runs installa.bat, makes shortcuts
 * and registers the uninstall entry. Disinstalla undoes this using the same Protetti list and
 * registry key, and always leaves the database.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Win32;

namespace NCCSetup
{
    static class Programma
    {
        /// <summary>
        /// Written as DisplayVersion in the uninstall registry entry and into the server.log line
        /// at the end of Esegui.
        /// </summary>
        public const string VERSIONE = "1.0.45";

        public const string NOME = "Gestione Servizi NCC";
        public const string TITOLO = "Installazione " + NOME;
        /// <summary>
        /// Opened under LocalMachine, so writing or deleting it needs administrative rights. In
        /// Esegui a failure here is only logged. In Disinstalla it is ignored.
        /// </summary>
        public const string CHIAVE_DISINST = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GestioneServiziNCC";

        // i file di proprietà dell'utente: restano al loro posto anche con un aggiornamento
        // e non vanno nella copia di sicurezza
        public static readonly string[] Protetti = new[] {
            "config.ini", "dispositivi.json", "licenza.dat", "licenza.chk", "server.log",
            "diagnosi.txt", "push.json", "push_chiavi.json", "accesso_internet.json",
            "logo_attivita.jpg", "logo_attivita.png", "logo_attivita.gif", "logo_attivita.webp", "logo.jpg" };

        /// <summary>
        /// Exit codes are 0 for success, 1 when the uninstall prompt is cancelled, and 4 for any
        /// exception that reaches the catch.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Read before the try so the catch can choose between the console and a message box.
            // Only the exact argument "/s" counts, in any letter case.
            bool silenzioso = args.Any(a => a.Equals("/s", StringComparison.OrdinalIgnoreCase));

            try
            {
                // Checked before the silent flag, so "/disinstalla /s" uninstalls without prompts
                // instead of installing.
                if (args.Any(a => a.Equals("/disinstalla", StringComparison.OrdinalIgnoreCase)))
                    return Disinstalla(silenzioso);

                if (silenzioso)
                {
                    // A silent install always uses these paths and a desktop shortcut. Porta keeps
                    // its default until Esegui reads config.ini, and each progress line goes to
                    // the console.
                    new Installatore
                    {
                        Cartella = @"C:\Gestione_Servizi\NCC_Web",
                        Database = @"C:\Gestione_Servizi\Database_NCC.mdb",
                        Collegamento = true
                    }.Esegui(s => Console.WriteLine(s));
                    return 0;
                }

                Application.Run(new Finestra());
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception thrown by Esegui or Disinstalla ends here: it is shown in a
                // message box, or written to stderr when silent.
                if (!silenzioso)
                    MessageBox.Show("Errore: " + ex.Message, TITOLO, MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    Console.Error.WriteLine(ex.Message);
                return 4;
            }
        }

        // Rimuove il programma: il DATABASE resta (è il lavoro dell'azienda), insieme ai file di
        // proprietà dell'utente (config, licenza, dispositivi).
        static int Disinstalla(bool silenzioso)
        {
            // The folder of the running executable. When this is Disinstalla.exe, copied by
            // Esegui, it is the install folder.
            string cartella = Path.GetDirectoryName(Application.ExecutablePath);
            if (!silenzioso &&
                MessageBox.Show("Disinstallare " + NOME + "?\n\n" +
                    "Vengono tolti l'avvio automatico, la regola del firewall, i collegamenti e i file del programma.\n" +
                    "Il DATABASE NON viene cancellato, e nemmeno config.ini, licenza e dispositivi autorizzati (restano nella cartella " + cartella + ").",
                    "Disinstalla " + NOME,
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return 1;

            string bat = Path.Combine(cartella, "disinstalla.bat");
            // Runs the batch with /q and a 60-second limit. Its output is discarded.
            if (File.Exists(bat))
                Installatore.Comando("cmd.exe", "/c \"\"" + bat + "\" /q\"", cartella, null, 60000);

            // se il programma era aperto, se ne va con il resto (il database resta dov'è)
            foreach (Process p in Process.GetProcessesByName("NCCServer"))
                try { p.Kill(); p.WaitForExit(10000); } catch { }

            // i collegamenti nel Menu Start e, se c'era, quello sul Desktop
            Installatore.TogliCollegamenti();

            // la voce in App installate
            try { Registry.LocalMachine.DeleteSubKeyTree(CHIAVE_DISINST, false); } catch { }

            // The www folder goes entirely. Of the top-level files, only those with the listed
            // extensions are deleted, skipping Protetti and the running Disinstalla.exe. For
            // example, push.json stays because it is protected, while any other .json goes. Files
            // such as .ini, .mdb or .jpg, and subfolders like aggiornamenti, are left.
            try { if (Directory.Exists(Path.Combine(cartella, "www"))) Directory.Delete(Path.Combine(cartella, "www"), true); } catch { }
            foreach (string f in Directory.GetFiles(cartella))
            {
                string n = Path.GetFileName(f);
                bool protetto = Protetti.Any(p => p.Equals(n, StringComparison.OrdinalIgnoreCase));
                if (!protetto && !n.Equals("Disinstalla.exe", StringComparison.OrdinalIgnoreCase) &&
                    Regex.IsMatch(n, @"\.(exe|bat|ps1|vbs|json|ico|txt)$", RegexOptions.IgnoreCase))
                    try { File.Delete(f); } catch { }
            }

            // e infine il disinstallatore stesso, dopo qualche secondo
            try { Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + Application.ExecutablePath + "\"") { CreateNoWindow = true, UseShellExecute = false }); }
            catch { }

            if (!silenzioso)
                MessageBox.Show(NOME + " è stato disinstallato.\n\nIl database e i file di configurazione sono rimasti al loro posto.",
                    "Disinstalla " + NOME, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
    }

    /// <summary>
    /// The caller sets Cartella, Database and Collegamento before calling Esegui. Esegui itself
    /// sets Aggiornamento and may overwrite Porta.
    /// </summary>
    class Installatore
    {
        public string Cartella, Database;
        /// <summary>
        /// Replaced by porta= from config.ini when that value parses as an integer.
        /// </summary>
        public int Porta = 8085;
        public bool Collegamento = true;
        public bool Aggiornamento;

        // La versione attualmente installata nella cartella: si legge da www\novita.json,
        // stringa vuota se non si trova.
        public static string VersioneInstallata(string dir)
        {
            try
            {
                // Takes the first "versione": "digits and dots" pair, so "versione": "1.0.44"
                // gives "1.0.44". A missing or unreadable file also gives "".
                Match m = Regex.Match(File.ReadAllText(Path.Combine(dir, "www", "novita.json")), "\"versione\"\\s*:\\s*\"([0-9.]+)\"");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return "";
        }

        // Il valore di una chiave in config.ini (leggendo la riga che inizia con quella chiave),
        // null se manca o non è scritto
        public static string ValoreIni(string file, string chiave)
        {
            try
            {
                foreach (string r in File.ReadAllLines(file))
                {
                    // The key becomes part of the pattern as given, and the letter case is
                    // ignored. The first line with a non-blank value wins: "Porta = 9090 " gives
                    // "9090", while an empty "porta=" is skipped and later lines are checked.
                    Match m = Regex.Match(r, "^\\s*" + chiave + "\\s*=\\s*(.*)$", RegexOptions.IgnoreCase);
                    if (m.Success && m.Groups[1].Value.Trim().Length > 0) return m.Groups[1].Value.Trim();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The order matters: detect an update, extract, stop and back up, copy, config, database,
        /// installa.bat, shortcuts, registry. installa.bat must run after the port is known from
        /// config.ini.
        /// </summary>
        public void Esegui(Action<string> log)
        {
            Directory.CreateDirectory(Cartella);
            string ini = Path.Combine(Cartella, "config.ini");
            // An update is detected only by NCCServer.exe being present in the target folder, not
            // by comparing versions.
            Aggiornamento = File.Exists(Path.Combine(Cartella, "NCCServer.exe"));
            string vecchia = VersioneInstallata(Cartella);

            log("Preparazione dei file...");
            // A new GUID folder per run, so ExtractToDirectory never meets files from an earlier
            // run.
            string tmp = Path.Combine(Path.GetTempPath(), "ncc_setup_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            string zip = Path.Combine(tmp, "programma.zip");
            // If the resource is missing, the throw aborts the whole install before anything in
            // Cartella is replaced.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("programma.zip"))
                using (FileStream fs = File.Create(zip)) { if (s == null) throw new Exception("pacchetto mancante nell'eseguibile"); s.CopyTo(fs); }
            string srcRoot = Path.Combine(tmp, "NCC_Web");
            ZipFile.ExtractToDirectory(zip, srcRoot);

            // Con un'installazione già presente è un AGGIORNAMENTO: prima il programma in uso
            // va chiuso (se era aperto), poi si fa una copia di sicurezza di www e dei programmi
            // (exe, json, bat, ps1, vbs) nella cartella "aggiornamenti".
            if (Aggiornamento)
            {
                log("Trovata un'installazione esistente" + (vecchia.Length > 0 ? " (versione " + vecchia + ")" : "") + ": viene aggiornata, i dati restano.");
                // The server is stopped before the backup and the copy, so its files aren't locked
                // while being overwritten.
                ChiudiProgramma();
                // For example, with old version 1.0.44 the backup goes to
                // aggiornamenti\versione_1.0.44. Without a version, a timestamp names the folder.
                // Reinstalling the same version overwrites that folder.
                string bak = Path.Combine(Cartella, "aggiornamenti", "versione_" + (vecchia.Length > 0 ? vecchia : DateTime.Now.ToString("yyyyMMdd_HHmmss")));
                // A failed backup is only logged, and the install goes on.
                try { Copia(Cartella, bak, true); log("Copia di sicurezza della versione installata: " + bak); }
                catch (Exception ex) { log("Copia di sicurezza non completa: " + ex.Message); }
            }

            log("Copia del programma in " + Cartella + "...");
            // When not a backup, a protected file is copied only if the target lacks it,
            // config.ini is never copied, and database_vuoto is skipped.
            Copia(srcRoot, Cartella, false);

            // config.ini: solo alla prima installazione (altrimenti si mantiene quello attuale
            // con licenza, logo e simili). Il database scelto va scritto in due punti: database=
            // e logo=, quest'ultimo con la cartella del database.
            if (!File.Exists(ini))
            {
                string ct = File.ReadAllText(Path.Combine(srcRoot, "config.ini"), new UTF8Encoding(false));
                // (?m) makes ^ and $ match each line. "$" is doubled because Regex.Replace treats
                // $ in the replacement as a group reference, so a path like C:\Dati$1\x.mdb is
                // kept literally.
                ct = Regex.Replace(ct, @"(?m)^database=.*$", "database=" + Database.Replace("$", "$$"));
                string cart = Path.GetDirectoryName(Database);
                // The logo goes beside the database: with C:\Gestione_Servizi\Database_NCC.mdb
                // this gives logo=C:\Gestione_Servizi\logo.jpg.
                ct = Regex.Replace(ct, @"(?m)^logo=.*$", "logo=" + Path.Combine(cart, "logo.jpg").Replace("$", "$$"));
                // new UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(ini, ct, new UTF8Encoding(false));
                log("Creato config.ini (database: " + Database + ")");
            }
            else log("config.ini esistente mantenuto");

            // database: il percorso reale è quello nel config.ini (anche se già presente).
            string dbReale = ValoreIni(ini, "database") ?? Database;
            int p;
            // If porta is present but not an integer, Porta keeps its current value.
            if (int.TryParse(ValoreIni(ini, "porta") ?? "8085", out p)) Porta = p;
            // The empty database is copied only when no file exists at the configured path. Copy
            // with overwrite false would throw rather than replace one.
            if (!File.Exists(dbReale))
            {
                string vuoto = Path.Combine(srcRoot, "database_vuoto", "Database_NCC.mdb");
                if (!File.Exists(vuoto)) throw new Exception("database vuoto mancante nel pacchetto");
                Directory.CreateDirectory(Path.GetDirectoryName(dbReale));
                File.Copy(vuoto, dbReale, false);
                log("Database nuovo (vuoto) creato: " + dbReale);
            }
            else log("Database esistente mantenuto: " + dbReale);
            try { Directory.Delete(tmp, true); } catch { }

            // icona da usare per i collegamenti
            try
            {
                // Failures are ignored. The shortcuts and registry still point at ncc.ico even if
                // it was not written.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ncc.ico"))
                    using (FileStream fs = File.Create(Path.Combine(Cartella, "ncc.ico"))) s.CopyTo(fs);
            }
            catch { }

            // firewall + avvio automatico + avvio del programma (installa.bat)
            log("Apertura della porta " + Porta + ", firewall e avvio automatico...");
            // Overrides USERDOMAIN and USERNAME for installa.bat with the session user from WMI.
            // For example, "UFFICIO\mario" splits into UFFICIO and mario. Without a backslash,
            // nothing is overridden.
            var envAz = new Dictionary<string, string>();
            string ute = UtenteSessione();
            if (ute != null && ute.Contains("\\")) { envAz["USERDOMAIN"] = ute.Substring(0, ute.IndexOf('\\')); envAz["USERNAME"] = ute.Substring(ute.IndexOf('\\') + 1); }
            // installa.bat gets up to 180 seconds. Each non-blank line of its combined output is
            // logged with an indent.
            foreach (string r in Comando("cmd.exe", "/c \"\"" + Path.Combine(Cartella, "installa.bat") + "\" /q\"", Cartella, envAz, 180000).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (r.Trim().Length > 0) log("   " + r.Trim());

            // collegamenti nel Menu Start (sempre) e sul Desktop (facoltativo)
            CreaCollegamenti(Cartella, Porta, Collegamento);

            // disinstallatore e voce in "App installate" (come fa ogni programma installato)
            string unexe = Path.Combine(Cartella, "Disinstalla.exe");
            // The setup executable copies itself. The same program acts as the uninstaller when
            // started with /disinstalla.
            try { File.Copy(Application.ExecutablePath, unexe, true); }
            catch (Exception ex) { log("Disinstalla.exe non copiato: " + ex.Message); }
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Programma.CHIAVE_DISINST))
                {
                    k.SetValue("DisplayName", Programma.NOME);
                    k.SetValue("DisplayVersion", Programma.VERSIONE);
                    k.SetValue("Publisher", "Fornitore Software Esempio");
                    k.SetValue("URLInfoAbout", "https://www.fornitore.example");
                    k.SetValue("InstallLocation", Cartella);
                    k.SetValue("DisplayIcon", Path.Combine(Cartella, "ncc.ico"));
                    // The arguments match the checks in Main. QuietUninstallString adds /s so the
                    // uninstall shows no dialogs.
                    k.SetValue("UninstallString", "\"" + unexe + "\" /disinstalla");
                    k.SetValue("QuietUninstallString", "\"" + unexe + "\" /disinstalla /s");
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is read by Windows in kilobytes.
                    k.SetValue("EstimatedSize", 3000, RegistryValueKind.DWord);
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                }
            }
            catch (Exception ex) { log("Voce in App installate non creata: " + ex.Message); }

            // Appends a line to server.log in the install folder, for example "Aggiornamento
            // 1.0.45 ... (prima 1.0.44)".
            Log(Cartella, (Aggiornamento ? "Aggiornamento" : "Installazione") + " " + Programma.VERSIONE + " eseguita con il programma di installazione" + (vecchia.Length > 0 ? " (prima " + vecchia + ")" : ""));
            log("Installazione completata.");
        }

        static void Log(string dir, string msg)
        {
            // Each line is prefixed with a local timestamp. Write errors are swallowed so logging
            // never stops the install.
            try { File.AppendAllText(Path.Combine(dir, "server.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine); }
            catch { }
        }

        // "DOMINIO\utente" della sessione presente su questa macchina, se ce n'è una
        public static string UtenteSessione()
        {
            try
            {
                // Win32_ComputerSystem.UserName gives the interactive console user. The method
                // returns null if there is none or if the WMI query fails.
                using (var s = new System.Management.ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
                    foreach (System.Management.ManagementObject o in s.Get())
                    {
                        string u = Convert.ToString(o["UserName"]);
                        if (!string.IsNullOrEmpty(u)) return u;
                    }
            }
            catch { }
            return null;
        }

        // esecuzione di un comando con uscita letta (stdout e stderr uniti) e tempo scaduto
        public static string Comando(string exe, string argomenti, string dir, Dictionary<string, string> env, int ms)
        {
            // Output is decoded as code page 850 instead of the default encoding. Stdout and
            // stderr go into one builder, so their lines may interleave.
            var psi = new ProcessStartInfo(exe, argomenti)
            {
                WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.GetEncoding(850), StandardErrorEncoding = Encoding.GetEncoding(850)
            };
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (Process p = Process.Start(psi))
            {
                var sb = new StringBuilder();
                // The handlers run on other threads, hence the lock around every access to sb.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // On timeout, the process is killed and "(tempo scaduto)" is appended. The
                // parameterless WaitForExit then waits for the asynchronous output events to
                // finish, so no trailing lines are lost.
                if (!p.WaitForExit(ms)) { try { p.Kill(); } catch { } lock (sb) sb.AppendLine("(tempo scaduto)"); }
                p.WaitForExit();
                lock (sb) return sb.ToString();
            }
        }

        // chiude il programma se in esecuzione (anche l'NCCServer.exe aperto con doppio click senza
        // accesso dall'esterno), prima di copiare i file aggiornati sostituendoli
        static void ChiudiProgramma()
        {
            // il monitor dell'accesso dall'esterno
            try
            {
                // Kills every powershell.exe whose command line mentions
                // accesso_esterno_controllo.ps1. Failures from WMI or Kill are ignored.
                using (var s = new System.Management.ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='powershell.exe'"))
                    foreach (System.Management.ManagementObject o in s.Get())
                        if (Convert.ToString(o["CommandLine"]).IndexOf("accesso_esterno_controllo.ps1", StringComparison.OrdinalIgnoreCase) >= 0)
                            try { Process.GetProcessById(Convert.ToInt32(o["ProcessId"])).Kill(); } catch { }
            }
            catch { }
            // Each NCCServer process gets up to ten seconds to exit after Kill.
            foreach (Process p in Process.GetProcessesByName("NCCServer"))
                try { p.Kill(); p.WaitForExit(10000); }
                catch { }
            Thread.Sleep(800); // tempo perché i file vengano rilasciati
        }

        static void Copia(string da, string a, bool perBackup)
        {
            Directory.CreateDirectory(a);
            foreach (string f in Directory.GetFiles(da))
            {
                string nome = Path.GetFileName(f);
                bool protetto = Programma.Protetti.Any(p => p.Equals(nome, StringComparison.OrdinalIgnoreCase));
                // When installing, a protected file is copied only if the target lacks it: a new
                // push.json is installed, an existing one is kept. A backup enters for every file,
                // and the filters below decide.
                if (!protetto || !File.Exists(Path.Combine(a, nome)) || perBackup)
                {
                    // config.ini non si aggiorna MAI: tiene la licenza e le impostazioni dell'azienda.
                    // Nella copia di sicurezza vanno solo i vecchi programmi: i file di proprietà dell'utente
                    // restano al loro posto (non si toccano nemmeno in installazione).
                    if (perBackup && (protetto ||
                        !Regex.IsMatch(nome, @"\.(exe|json|bat|ps1|vbs)$", RegexOptions.IgnoreCase))) continue;
                    if (perBackup && nome.Equals("Disinstalla.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!perBackup && nome.Equals("config.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    string dest = Path.Combine(a, nome);
                    // A locked file is retried every 300 ms, 21 attempts in all, before the
                    // IOException is rethrown and aborts Esegui.
                    for (int t = 0; ; t++)
                    {
                        try { File.Copy(f, dest, true); break; }
                        catch (IOException) { if (t >= 20) throw; Thread.Sleep(300); }
                    }
                }
            }
            foreach (string d in Directory.GetDirectories(da))
            {
                string nome = Path.GetFileName(d);
                if (perBackup && !nome.Equals("www", StringComparison.OrdinalIgnoreCase)) continue;
                // database_vuoto is only the source for a new database, so it is never placed in
                // the install folder.
                if (!perBackup && nome.Equals("database_vuoto", StringComparison.OrdinalIgnoreCase)) continue;
                Copia(d, Path.Combine(a, nome), perBackup);
            }
        }

        /// <summary>
        /// CommonPrograms is the all-users Start Menu programs folder, so the shortcuts are shared
        /// by every account.
        /// </summary>
        static string MenuStart() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Programma.NOME); }

        // Collegamenti di NCC e del disinstallatore. Per default: solo nel Menu Start.
        // Con l'opzione del collegamento sul Desktop: anche lì.
        static void CreaCollegamenti(string dir, int porta, bool desktop)
        {
            // The content of an Internet shortcut file that opens the local server on the
            // configured port, with ncc.ico as its icon.
            string url = "[InternetShortcut]\r\nURL=http://localhost:" + porta + "/\r\nIconIndex=0\r\nIconFile=" + Path.Combine(dir, "ncc.ico") + "\r\n";
            // Menu Start: elenco fisso delle voci del programma
            string cart = MenuStart();
            Directory.CreateDirectory(cart);
            File.WriteAllText(Path.Combine(cart, Programma.NOME + ".url"), url, Encoding.Default);
            Lnk(Path.Combine(cart, "Diagnosi.lnk"), Path.Combine(dir, "diagnosi.bat"), dir, "Controllo del funzionamento del programma");
            Lnk(Path.Combine(cart, "Riavvia il programma.lnk"), Path.Combine(dir, "riavvia.bat"), dir, "Riavvia NCC Server");
            Lnk(Path.Combine(cart, "Cartella del programma.lnk"), dir, dir, "Cartella di installazione");
            Lnk(Path.Combine(cart, "Disinstalla.lnk"), Path.Combine(dir, "Disinstalla.exe"), dir, "Disinstalla " + Programma.NOME, "/disinstalla");
            // Desktop: facoltativo
            string sul = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Programma.NOME + ".url");
            // The desktop shortcut is only created here. When desktop is false, an existing one is
            // not removed.
            if (desktop) File.WriteAllText(sul, url, Encoding.Default);
        }

        // Toglie sia il Menu Start sia il collegamento sul Desktop
        public static void TogliCollegamenti()
        {
            // Deletes the whole Start Menu folder, including any extra files in it.
            try { if (Directory.Exists(MenuStart())) Directory.Delete(MenuStart(), true); } catch { }
            try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Programma.NOME + ".url")); } catch { }
        }

        static void Lnk(string file, string target, string dir, string descr, string argomenti = "")
        {
            try
            {
                // Uses the WScript.Shell COM object through late binding. Any failure is
                // swallowed, so that shortcut is simply missing.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file });
                Type s = sc.GetType();
                s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                s.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { argomenti });
                s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { dir });
                s.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { descr });
                // ",0" selects the first icon in ncc.ico.
                s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { Path.Combine(dir, "ncc.ico") + ",0" });
                s.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { }
        }
    }
}
