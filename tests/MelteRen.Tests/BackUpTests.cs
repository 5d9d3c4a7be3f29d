/*
 * Exercises the program end to end through frmMain: each test fills its own settings, clicks one
 * button on a real window, and then checks the files, the log, zip contents, the tray balloon and
 * the status label. The constructor points the target and database folders into a fresh temporary
 * directory named with a GUID, and it creates a matching folder under the FTP server root taken
 * from MELTEREN_FTP_ROOT. Run waits up to 60 seconds for the backup thread and pumps window
 * messages while it waits. Dispose closes the window and deletes the temporary tree.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace MelteRen.Tests
{
    /// <summary>
    /// Each test clicks a button of the program's own window, with its own settings, and reads what the run wrote.
    /// test.sh starts the FTP server, the S3 stand-in and PostgreSQL, and names them in MELTEREN_* variables.
    /// </summary>
    public class BackUpTests : IDisposable
    {
        /// <summary>
        /// The GUID gives each test instance its own folder, and its file name is reused as FTPdir
        /// so uploads from different tests land in different remote folders.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "melteren-" + Guid.NewGuid().ToString("N"));
        readonly string ftpRoot = Environment.GetEnvironmentVariable("MELTEREN_FTP_ROOT");
        readonly NameValueCollection settings = new NameValueCollection();
        frmMain window;

        public BackUpTests()
        {
            settings["TargetDirectory"] = Win(Dir("destino"));
            settings["showCheck"] = "False";
            settings["askReadOnly"] = "True";
            // Resolves to a stubs folder five directory levels above the test binaries.
            settings["DumpPath"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            settings["DBPath"] = Win(Dir("bd"));
            settings["DelLocalFile"] = "True";
            settings["FTP"] = Environment.GetEnvironmentVariable("MELTEREN_FTP");
            settings["FTPu"] = "respaldo";
            settings["FTPp"] = "clave";
            settings["FTPdir"] = Path.GetFileName(root);
            // The remote folder is created under the server root before any upload targets it.
            Directory.CreateDirectory(Path.Combine(ftpRoot, settings["FTPdir"]));
        }

        public void Dispose()
        {
            // The window is still null when a test fails before calling Run.
            if (window != null)
                window.Close();
            Directory.Delete(root, true);
        }

        string Dir(string name)
        {
            return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        }

        static string Win(string path)
        {
            // Only forward slashes are replaced, so "/tmp/x/docs" becomes "\tmp\x\docs", the form
            // that the assertions expect in settings, the link's Tag and the log lines.
            return path.Replace('/', '\\');
        }

        static void Write(string path, string text, DateTime time)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // The write time is set after writing so a test can date a file earlier than its copy
            // or the last sync, for example one day back.
            File.SetLastWriteTime(path, time);
        }

        /// <summary>Shows the window, clicks the button and waits for the run's thread, pumping the window's messages.</summary>
        void Run(Func<frmMain, Button> button)
        {
            window = new frmMain(settings);
            // Showing the window first means its controls exist and are visible before the click.
            window.Show();
            // PerformClick raises Click synchronously, so thrBackup is already assigned when the
            // loop below reads it.
            button(window).PerformClick();
            DateTime limit = DateTime.Now.AddSeconds(60);
            // The loop ends when the thread exits or 60 seconds pass, pumping messages every 20 ms
            // so the window keeps processing them during the run.
            while (window.thrBackup.IsAlive && DateTime.Now < limit)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // One last pump handles any messages posted as the thread finished, before the
            // assertions read the controls.
            Application.DoEvents();
            Assert.False(window.thrBackup.IsAlive, "the run did not end (waiting on a question?)");
        }

        /// <summary>The log of the run in folder, which the link names.</summary>
        string Log(string folder)
        {
            // The name uses the current culture's abbreviated day name, for example "BackupLog
            // Mon.log" under an English culture.
            string log = Path.Combine(folder, "BackupLog " + DateTime.Now.ToString("ddd") + ".log");
            // The link must name the same file in backslash form and must have been made visible
            // by the run.
            Assert.Equal(Win(log), window.lblLink.Tag);
            Assert.True(window.lblLink.Visible);
            return File.ReadAllText(log);
        }

        string Origin(string origin, string target, string compress)
        {
            // For example, ("/t/docs", "/t/destino", "Si") gives "\t\docs|\t\destino|Si".
            return Win(origin) + "|" + Win(target) + "|" + compress;
        }

        [Fact]
        public void FullBackupCopiesZipsAndLogs()
        {
            string docs = Dir("docs"), fotos = Dir("fotos"), target = Dir("destino");
            DateTime now = DateTime.Now;
            Write(docs + "/a.txt", "a", now);
            Write(docs + "/sub/b.txt", "b", now);
            Write(docs + "/tmp.txt", "excluido", now);
            Write(docs + "/cambiado.txt", "nuevo", now);
            // A day-old copy with different text already exists at the destination, so the test
            // expects it to be replaced and logged as "Reemplazado".
            Write(target + "/docs/cambiado.txt", "viejo", now.AddDays(-1));
            Write(fotos + "/foto.jpg", "jpg", now);
            settings["Origins"] = Origin(docs, target, "No") + ";" + Origin(fotos, target, "Si");
            // tmp.txt is named directly, and the test expects it not to be copied.
            settings["Excluded"] = docs + "/tmp.txt";

            Run(w => w.btnBackup);

            Assert.Equal("a", File.ReadAllText(target + "/docs/a.txt"));
            Assert.Equal("b", File.ReadAllText(target + "/docs/sub/b.txt"));
            Assert.False(File.Exists(target + "/docs/tmp.txt"));
            Assert.Equal("nuevo", File.ReadAllText(target + "/docs/cambiado.txt"));
            // The "Si" origin is expected as fotos.zip holding only foto.jpg, with no copied
            // folder.
            Assert.False(Directory.Exists(target + "/fotos"));
            using (ZipFile zip = new ZipFile(target + "/fotos.zip"))
                Assert.Equal(new[] { "foto.jpg" }, zip.Cast<ZipEntry>().Select(e => Path.GetFileName(e.Name)));
            string log = Log(target);
            Assert.Contains("Archivo Creado: " + Win(target) + "\\docs\\a.txt", log);
            Assert.Contains("Archivo Reemplazado: ", log);
            Assert.Contains("Archivo Compreso: " + Win(target) + "\\fotos.zip", log);
            Assert.Equal("Back Up Exitoso", window.notIcon.BalloonTipTitle);
        }

        [Fact]
        public void FileOverTwoGigabytesIsCompressed()
        {
            string fotos = Dir("fotos"), target = Dir("destino");
            using (FileStream video = File.Create(fotos + "/video.bin"))
                video.SetLength(int.MaxValue + 1L); // sparse: takes no disk
            settings["Origins"] = Origin(fotos, target, "Si");

            Run(w => w.btnBackup);

            using (ZipFile zip = new ZipFile(target + "/fotos.zip"))
                Assert.Equal(int.MaxValue + 1L, zip.Cast<ZipEntry>().Single().Size);
            Assert.Equal("Back Up Exitoso", window.notIcon.BalloonTipTitle);
        }

        [Fact]
        public void MissingLogFolderEndsInError()
        {
            // The target folder does not exist, so the run is expected to end with the error
            // balloon and status text.
            settings["TargetDirectory"] = Win(root + "/no/existe");

            Run(w => w.btnBackup);

            Assert.Equal("Error en Back Up", window.notIcon.BalloonTipTitle);
            Assert.Contains("No se encontró el directorio destino para crear el archivo de Log", window.notIcon.BalloonTipText);
            Assert.Equal("Error en el Respaldo", window.lblStatus.Text);
        }

        [Fact]
        public void ReadOnlyDestinationIsReplacedWithoutQuestion()
        {
            string docs = Dir("docs"), target = Dir("destino");
            Write(docs + "/a.txt", "nuevo", DateTime.Now);
            Write(target + "/docs/a.txt", "viejo", DateTime.Now.AddDays(-1));
            // askReadOnly is "True", yet Run's IsAlive check fails if the thread is left waiting
            // on a question, and the new text must replace the read-only copy.
            File.SetAttributes(target + "/docs/a.txt", FileAttributes.ReadOnly);
            settings["Origins"] = Origin(docs, target, "No");

            Run(w => w.btnBackup);

            Assert.Equal("nuevo", File.ReadAllText(target + "/docs/a.txt"));
        }
        [Fact]
        public void DifferentialCopiesChangesSinceLastSyncAndUploadsThem()
        {
            string docs = Dir("docs"), target = Dir("destino");
            // A fixed past moment, written to lastSync.txt below in the exact format that LastSync
            // parses.
            DateTime lastSync = new DateTime(2020, 1, 1);
            Write(docs + "/nuevo.txt", "nuevo", DateTime.Now);
            // This file is older than the last sync, so neither it nor its folder is expected at
            // the destination.
            Write(docs + "/viejo/viejo.txt", "viejo", lastSync.AddDays(-1));
            Write(target + "/lastSync.txt", lastSync.ToString("yyyy/MM/dd HH:mm:ss"), lastSync);
            settings["Origins"] = Origin(docs, target, "No");
            settings["askReadOnly"] = "False";

            Run(w => w.btnDifferential);

            Assert.Equal("nuevo", File.ReadAllText(target + "/docs/nuevo.txt"));
            Assert.False(Directory.Exists(target + "/docs/viejo"));
            // After the run, lastSync.txt must hold a later time than the one written before.
            Assert.True(DateTime.ParseExact(File.ReadAllText(target + "/lastSync.txt"), "yyyy/MM/dd HH:mm:ss", null) > lastSync);
            // The changed file is expected directly in the FTP folder, without its local
            // subfolder.
            Assert.Equal("nuevo", File.ReadAllText(Path.Combine(ftpRoot, settings["FTPdir"], "nuevo.txt")));
        }

        [Fact]
        public void UploadIntoMissingRemoteFolderIsLogged()
        {
            string docs = Dir("docs"), target = Dir("destino");
            Write(docs + "/sub/a.txt", "a", DateTime.Now);
            settings["Origins"] = Origin(docs, target, "No");

            Run(w => w.btnDifferential);

            Assert.Equal("a", File.ReadAllText(target + "/docs/sub/a.txt"));
            // The expected path mixes a backslash and a forward slash, and the remote subfolder
            // "sub" was never created.
            Assert.Contains("Error al subir archivo " + Win(target) + "\\docs/sub/a.txt", Log(Dir("destino")));
        }

        string Dump(string db)
        {
            // A new BackUp is built only to call unaccent on the day abbreviation, giving the name
            // the run gives the dump.
            return db + new BackUp().unaccent(DateTime.Now.ToString("ddd")) + ".backup";
        }

        [Fact]
        public void DatabaseDumpIsUploadedToS3AndDeletedLocally()
        {
            settings["DBList"] = Environment.GetEnvironmentVariable("MELTEREN_DB");
            string db = settings["DBList"].Split('|')[0];

            Run(w => w.btnBackup);

            // The S3 server stores each object as a file under bucket and key with a
            // "._S3rver_object" suffix, and the key starts with the database name.
            string stored = Path.Combine(Environment.GetEnvironmentVariable("MELTEREN_S3_DIR"), "dbbackup-bucket-example", db, Dump(db) + "._S3rver_object");
            // "PGDMP" is the signature at the start of a pg_dump custom-format archive.
            Assert.Equal("PGDMP", File.ReadAllText(stored).Substring(0, 5));
            // DelLocalFile is "True", so the local dump in the bd folder must be gone after the
            // upload.
            Assert.False(File.Exists(Path.Combine(root, "bd", Dump(db))));
        }

        [Fact]
        public void DumpThatCannotStartIsLoggedAndNothingUploaded()
        {
            settings["DBList"] = "sin_pg_dump|127.0.0.1|5432|melteren|clave;otra|127.0.0.1|5432|melteren|clave";
            // The temporary root holds only the test's own folders, so no dump program can be
            // started from it.
            settings["DumpPath"] = root;

            Run(w => w.btnBackup);

            // Splitting on the message and subtracting one counts how often it appears: one error
            // for each of the two databases.
            Assert.Equal(2, Log(Dir("destino")).Split(new[] { "Error al respaldar BD" }, StringSplitOptions.None).Length - 1);
            Assert.Equal("Error en Back Up", window.notIcon.BalloonTipTitle);
            // A dump that never started must leave no object named after it anywhere in the bucket
            // folders.
            Assert.Empty(Directory.GetFiles(Environment.GetEnvironmentVariable("MELTEREN_S3_DIR"), Dump("sin_pg_dump") + "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void BoxUpdateReplacesOriginalsWithTheirCopies()
        {
            string box = Dir("box");
            Write(box + "/plan.txt", "viejo", DateTime.Now.AddDays(-1));
            // A copy whose name carries a mail address in parentheses is expected to replace
            // plan.txt and then disappear.
            Write(box + "/plan (usuario.respaldo@gmail.com).txt", "plan", DateTime.Now);
            Write(box + "/sub/nota.txt", "viejo", DateTime.Now);
            Write(box + "/sub/nota (usuario.respaldo@gmail.com 2).txt", "nota", DateTime.Now);
            Write(box + "/otro.txt", "otro", DateTime.Now);
            // The mail address here is a folder name, not a copy suffix, so its file must stay as
            // it is.
            Write(box + "/ana@gmail.com/doc.txt", "doc", DateTime.Now);
            // BoxPath is given with a trailing backslash.
            settings["BoxPath"] = Win(box) + "\\";

            Run(w => w.btnUpdate);

            Assert.Equal("plan", File.ReadAllText(box + "/plan.txt"));
            Assert.Equal("nota", File.ReadAllText(box + "/sub/nota.txt"));
            Assert.Equal("otro", File.ReadAllText(box + "/otro.txt"));
            Assert.Equal("doc", File.ReadAllText(box + "/ana@gmail.com/doc.txt"));
            // GetFiles matches the pattern against file names only, so doc.txt inside the
            // address-named folder does not match.
            Assert.Empty(Directory.GetFiles(box, "*gmail*", SearchOption.AllDirectories));
            string log = Log(box);
            // This path keeps forward slashes because box is not passed through Win.
            Assert.Contains("Renombrando: " + box + "/plan (usuario.respaldo@gmail.com).txt", log);
            Assert.Contains("nota (usuario.respaldo@gmail.com 2).txt", log);
        }
    }
}
