/*
 * xUnit tests that drive the NCC installer in three ways: through its WinForms window, by
 * launching the compiled assembly under mono with /s or /disinstalla /s, and by calling the static
 * helpers ValoreIni and VersioneInstallata directly. Each test calls CartellaProva first, because
 * relative paths, including the Start Menu and Desktop folders under Mono, resolve against the
 * current directory it sets. The tests also share the uninstall registry key named by
 * Programma.CHIAVE_DISINST. The first test deletes that key, and the uninstall test checks that it
 * is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace NCCSetup.Tests
{
    // Una prova per lavoro (finestra, aggiornamento, /s, disinstallazione) e una per le regole
    // comuni. Ognuna lavora in una cartella nuova, che è anche la cartella corrente: lì Mono
    // mette il Menu Start e il Desktop.
    public class ProveLavori
    {
        static string CartellaProva()
        {
            // The GUID in "N" format is 32 hex digits with no hyphens, so each call gets a fresh
            // folder that no earlier test has touched.
            string d = Path.Combine(Path.GetTempPath(), "ncc_prova_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            Environment.CurrentDirectory = d;
            return d;
        }

        /// <summary>
        /// OpenSubKey returns null when the key is absent, which the uninstall test relies on;
        /// callers dispose the key.
        /// </summary>
        static RegistryKey Chiave() { return Registry.LocalMachine.OpenSubKey(Programma.CHIAVE_DISINST); }

        // La finestra con le due caselle compilate, "Apri il programma al termine" tolto e il
        // pulsante premuto; gli eventi scorrono finché il pulsante non dice "Fine" (o "Riprova").
        static Finestra Installa(string cartella, string db, Action<Finestra, TextBox, Button> primaDiPremere)
        {
            var f = new Finestra();
            f.Show();
            // The controls are found by the text the form starts with, so these lookups must come
            // before the boxes are edited below, and First throws if those defaults ever change.
            TextBox txtCartella = f.Controls.OfType<TextBox>().First(t => t.Text == "C:\\Gestione_Servizi\\NCC_Web");
            TextBox txtDb = f.Controls.OfType<TextBox>().First(t => t.Text == "C:\\Gestione_Servizi\\Database_NCC.mdb");
            Button installa = f.Controls.OfType<Button>().First(b => b.Text == "Installa");
            f.Controls.OfType<CheckBox>().First(c => c.Text == "Apri il programma al termine").Checked = false;
            txtCartella.Text = cartella;
            // A null db leaves the database box with whatever the form filled in itself, which the
            // update test checks.
            if (db != null) txtDb.Text = db;
            // The callback sees the form after the boxes are filled but before the click, so it
            // can assert the Installa/Aggiorna state.
            primaDiPremere(f, txtDb, installa);
            installa.PerformClick();
            // The loop pumps the message queue so the form can progress and change the button
            // text; if 60 seconds pass first, the text is still unchanged and the assertion below
            // fails.
            DateTime limite = DateTime.Now.AddSeconds(60);
            while (installa.Text != "Fine" && installa.Text != "Riprova" && DateTime.Now < limite)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Application.DoEvents();
            // On failure, the message shown is the last TextBox's text, so the installer's own log
            // explains what went wrong.
            Assert.True(installa.Text == "Fine", f.Controls.OfType<TextBox>().Last().Text);
            return f;
        }

        /// <summary>
        /// The status line is taken to be the form's last Label.
        /// </summary>
        static Label Stato(Finestra f) { return f.Controls.OfType<Label>().Last(); }

        [Fact]
        public void FinestraInstallaInUnaCartellaNuova()
        {
            string d = CartellaProva();
            // With throwOnMissingSubKey false, an absent key is not an error; clearing it first
            // proves the key read at the end was written by this install.
            Registry.LocalMachine.DeleteSubKeyTree(Programma.CHIAVE_DISINST, false);
            string cartella = Path.Combine(d, "NCC_Web"), db = Path.Combine(d, "dati", "Database_NCC.mdb");
            using (Finestra f = Installa(cartella, db, (w, txtDb, b) => Assert.Equal("Installa", b.Text)))
            {
                Assert.StartsWith("Installazione completata.", Stato(f).Text);
                Assert.Contains("   Regola del firewall", f.Controls.OfType<TextBox>().Last().Text);
            }
            foreach (string n in new[] { "NCCServer.exe", "installa.bat", "disinstalla.bat", "ncc.ico", "Disinstalla.exe", "server.log", "www/novita.json" })
                Assert.True(File.Exists(Path.Combine(cartella, n)), n);
            // The database_vuoto folder must not be left in the install folder.
            Assert.False(Directory.Exists(Path.Combine(cartella, "database_vuoto")));
            // config.ini must point at the database path typed in the box, not at the form's
            // default.
            Assert.Equal(db, Installatore.ValoreIni(Path.Combine(cartella, "config.ini"), "database"));
            Assert.True(File.Exists(db));
            using (RegistryKey k = Chiave())
            {
                Assert.NotNull(k);
                Assert.Equal(cartella, k.GetValue("InstallLocation"));
            }
        }

        [Fact]
        public void FinestraAggiornaMantenendoIFileDellUtente()
        {
            string d = CartellaProva();
            string cartella = Path.Combine(d, "NCC_Web"), db = Path.Combine(d, "mio", "Dati.mdb");
            // These lines build an existing 1.0.40 install with files that belong to the user:
            // config.ini, licenza.dat and the database outside the install folder.
            Directory.CreateDirectory(Path.Combine(cartella, "www"));
            Directory.CreateDirectory(Path.GetDirectoryName(db));
            File.WriteAllText(Path.Combine(cartella, "NCCServer.exe"), "server vecchio");
            File.WriteAllText(Path.Combine(cartella, "www", "novita.json"), "{ \"versione\": \"1.0.40\" }");
            // The port 9090 in this ini must appear in the final status address.
            string ini = "database=" + db + "\nporta=9090\n";
            File.WriteAllText(Path.Combine(cartella, "config.ini"), ini);
            File.WriteAllText(Path.Combine(cartella, "licenza.dat"), "licenza dell'utente");
            File.WriteAllText(db, "dati dell'azienda");

            using (Finestra f = Installa(cartella, null, (w, txtDb, b) =>
            {
                Assert.Equal("Aggiorna", b.Text);
                Assert.False(txtDb.Enabled);
                Assert.Equal(db, txtDb.Text);
                Assert.StartsWith("Programma già installato (versione 1.0.40)", Stato(w).Text);
            }))
                Assert.Equal("Aggiornamento completato. Indirizzo da questo PC: http://localhost:9090/", Stato(f).Text);

            // The old program files are backed up into a folder named after the previous version,
            // while user files stay only in place.
            string bak = Path.Combine(cartella, "aggiornamenti", "versione_1.0.40");
            Assert.Equal("server vecchio", File.ReadAllText(Path.Combine(bak, "NCCServer.exe")));
            Assert.Contains("1.0.40", File.ReadAllText(Path.Combine(bak, "www", "novita.json")));
            Assert.False(File.Exists(Path.Combine(bak, "config.ini")));
            Assert.False(File.Exists(Path.Combine(bak, "licenza.dat")));
            // config.ini must survive byte for byte, including the port line.
            Assert.Equal(ini, File.ReadAllText(Path.Combine(cartella, "config.ini")));
            Assert.Equal("licenza dell'utente", File.ReadAllText(Path.Combine(cartella, "licenza.dat")));
            Assert.Equal("dati dell'azienda", File.ReadAllText(db));
            Assert.Equal("1.0.45", Installatore.VersioneInstallata(cartella));
        }

        // L'exe compilato, avviato con mono come lo avvia l'utente; restituisce il codice di uscita.
        static int Avvia(string exe, string argomenti, string dir, out string errori)
        {
            // The exe path is quoted so folders with spaces stay one argument to mono.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + argomenti)
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process p = Process.Start(psi))
            {
                // Standard output is drained and discarded; only stderr is kept for the caller.
                p.StandardOutput.ReadToEnd();
                errori = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// The test runs the same assembly that defines Installatore, so this path is the installer
        /// exe.
        /// </summary>
        static string Exe { get { return typeof(Installatore).Assembly.Location; } }

        [Fact]
        public void SilenziosoUsaIlDatabaseDiConfigIni()
        {
            string d = CartellaProva(), errori;
            // in modalità /s la cartella fissa, sotto Mono, è una cartella relativa con le barre
            // rovesciate nel nome
            string cartella = Path.Combine(d, @"C:\Gestione_Servizi\NCC_Web"), db = Path.Combine(d, "dati", "Database_NCC.mdb");
            Directory.CreateDirectory(cartella);
            // Pointing database into d lets /s create the database where the test can check it.
            File.WriteAllText(Path.Combine(cartella, "config.ini"), "database=" + db + "\n");
            Assert.Equal(0, Avvia(Exe, "/s", d, out errori));
            Assert.True(File.Exists(db));
            Assert.True(File.Exists(Path.Combine(cartella, "NCCServer.exe")));

            // senza config.ini il database fisso non si può creare qui: codice 4 e messaggio su stderr
            string altra = CartellaProva();
            Assert.Equal(4, Avvia(Exe, "/s", altra, out errori));
            // Trim makes whitespace-only output count as no message.
            Assert.NotEqual("", errori.Trim());
        }

        [Fact]
        public void DisinstallaSilenziosoTieneDatabaseEFileDellUtente()
        {
            string d = CartellaProva(), errori;
            string cartella = Path.Combine(d, "NCC_Web"), db = Path.Combine(d, "dati", "Database_NCC.mdb");
            // The install runs in-process with no shortcut and a no-op progress callback, just to
            // lay down the files and registry entry.
            new Installatore { Cartella = cartella, Database = db, Collegamento = false }.Esegui(s => { });
            File.WriteAllText(Path.Combine(cartella, "licenza.dat"), "licenza");
            File.WriteAllText(Path.Combine(cartella, "dispositivi.json"), "[]");
            string disinstalla = Path.Combine(cartella, "Disinstalla.exe");
            // A copy of the installer acts as Disinstalla.exe, launched with /disinstalla /s.
            File.Copy(Exe, disinstalla, true);
            // The folder named Programma.NOME inside the working folder must exist before
            // uninstalling, so its removal below is meaningful.
            Assert.True(Directory.Exists(Path.Combine(d, Programma.NOME)));

            Assert.Equal(0, Avvia(disinstalla, "/disinstalla /s", d, out errori));
            foreach (string n in new[] { "NCCServer.exe", "installa.bat", "disinstalla.bat", "ncc.ico" })
                Assert.False(File.Exists(Path.Combine(cartella, n)), n);
            Assert.False(Directory.Exists(Path.Combine(cartella, "www")));
            Assert.False(Directory.Exists(Path.Combine(d, Programma.NOME)));
            // These files are kept, whether written by the install or by the user.
            foreach (string n in new[] { "config.ini", "server.log", "licenza.dat", "dispositivi.json" })
                Assert.True(File.Exists(Path.Combine(cartella, n)), n);
            Assert.True(File.Exists(db));
            // The uninstall key must be gone, so OpenSubKey yields null.
            using (RegistryKey k = Chiave()) Assert.Null(k);
            // il disinstallatore se ne va da sé dopo un paio di secondi (cmd.exe: ping, poi del)
            DateTime limite = DateTime.Now.AddSeconds(15);
            while (File.Exists(disinstalla) && DateTime.Now < limite) Thread.Sleep(200);
            // If the file is still present after 15 seconds of polling, the test fails.
            Assert.False(File.Exists(disinstalla));
        }

        [Fact]
        public void RegoleDiConfigIniENovitaJson()
        {
            string d = CartellaProva();
            string ini = Path.Combine(d, "config.ini");
            // Three lines test the rules at once: an empty value is passed over, the key matches
            // regardless of case and surrounding spaces, and the first usable value wins over
            // later ones.
            File.WriteAllText(ini, "database=\n  Database = /primo.mdb \ndatabase=/secondo.mdb\n");
            Assert.Equal("/primo.mdb", Installatore.ValoreIni(ini, "database"));
            // A key that is not present gives null, and so does a file that does not exist.
            Assert.Null(Installatore.ValoreIni(ini, "porta"));
            Assert.Null(Installatore.ValoreIni(Path.Combine(d, "manca.ini"), "database"));

            // Without www/novita.json the installed version is the empty string.
            Assert.Equal("", Installatore.VersioneInstallata(d));
            Directory.CreateDirectory(Path.Combine(d, "www"));
            File.WriteAllText(Path.Combine(d, "www", "novita.json"), "{ \"versione\": \"prova\" }");
            // A versione value like "prova" also yields the empty string rather than being
            // returned as is.
            Assert.Equal("", Installatore.VersioneInstallata(d));
        }
    }
}
