using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Net;
using System.Net.Mail;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using System.Security.Cryptography;
using System.Diagnostics;

namespace MelteRen
{
    /// <summary>
    /// Runs file copies, zips, database dumps and uploads. It accumulates a text log and an error
    /// flag that are reported at the end of each run.
    /// </summary>
    class BackUp
    {
        string log = "";
        public Label lblStatus = new Label();
        public NotifyIcon notIcon = new NotifyIcon();
        public LinkLabel lblLink = new LinkLabel();
        int count = 0;
        int totalfiles = 0;
        string bar = "|";
        bool noErrors = true;
        string errMsg = "";
        /// ************************************Cross Thread Functions*******************
        /// <summary>
        /// Funcionesnecesarias para que este codigo que es accesado por un
        /// segundo Thread, pueda cambiar los valores de los controles
        /// que estan fuera de su Thread, en este caso una etiqueta
        /// </summary>
        private delegate void SetLinkCallback(bool option);
        /// <summary>
        /// Same marshaling as SetText, for the link's visibility.
        /// </summary>
        private void SetLblVisible(bool option)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            if (this.lblLink.InvokeRequired)
            {
                // The delegate points back to this method, so the call re-enters it on the
                // control's thread.
                SetLinkCallback d = new SetLinkCallback(SetLblVisible);
                this.lblLink.Invoke(d, new object[] { option });
            }
            else
            {
                this.lblLink.Visible = option;
            }
        }
        private delegate void SetTextCallback(string text);
        /// <summary>
        /// Invoke blocks until the UI thread has run the update. On that thread the call comes back
        /// here and takes the else branch.
        /// </summary>
        private void SetText(string text)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            if (this.lblStatus.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetText);
                this.lblStatus.Invoke(d, new object[] { text });
            }
            else
            {
                this.lblStatus.Text = text;
            }
        }
        /// *****************************Termina funciones de cross thread
        /// <summary>
        /// Funcion que hace la copia de archivos y manda los parametros de configuracion
        /// </summary>
        /// <param name="lstOrigin"></param>
        /// <param name="lstExcluded"></param>
        /// <param name="lstOrig"></param>
        /// <param name="TargetDirectory"></param>
        /// <param name="FileDestiny"></param>
        /// <param name="parameters"></param>
        string fileName;
        DateTime initTime;
        public void GenerateBackup(ListBox lstOrigin,ListBox lstExcluded, ArrayList lstOrig, string TargetDirectory, string FileDestiny, Hashtable parameters)
        {
            SetText("Generando Respaldo...");
            fileName = "";
            ArrayList Excluded = new ArrayList();
            // Later path building assumes a trailing backslash on TargetDirectory.
            if (!TargetDirectory.EndsWith("\\"))
                TargetDirectory += "\\";
            // One log per weekday, for example "D:\Bk\BackupLog lun.log" under a Spanish culture.
            // FileMode.Create below overwrites last week's log for the same day.
            fileName = TargetDirectory + "BackupLog " + DateTime.Now.ToString("ddd") + ".log";
            initTime = DateTime.Now;
            // Counters, bar, error flag and log are per-run state on this instance, and
            // GenerateBackup clears them at the start.
            count = 0;
            totalfiles = 0;
            bar = "|";
            noErrors = true;
            log = "";
            //Pinta los items que se muestran en la pantalla a las listas de arrays
            //Excluidos
            for(int i = 0; i < lstExcluded.Items.Count; i++)
                Excluded.Add(lstExcluded.Items[i].ToString());
			//Directorios a Respaldar
            for (int i = 0; i < lstOrig.Count; i++)
            {
                // Each lstOrig item is a string array: [0] the origin path, [1] the destination
                // folder, [2] "Si" when the entry is to be zipped.
                string origen = ((string[])lstOrig[i])[0];
                // Mirror folder for a directory entry, for example origin "C:\Data\Docs" with
                // destination "D:\Bk" gives "D:\Bk\Docs".
                string directory = ((string[])lstOrig[i])[1] + "\\" + origen.Substring(origen.LastIndexOf("\\") + 1);
                DirectoryInfo dir = new DirectoryInfo(origen);
                bool compress = false;
                if (((string[])lstOrig[i])[2] == "Si")
                    compress = true;
                if (parameters.ContainsKey("compress"))
                    parameters.Remove("compress");
                // Hashtable.Add throws on a key that is already present, so the previous entry's
                // "compress" value is removed first. CopyDirectory reads this key to decide
                // whether the current entry is zipped or copied.
                parameters.Add("compress", compress);
                // A missing source is taken to be a single file, and compressed entries write one
                // zip. In both cases the output goes straight into the configured destination, not
                // into a subfolder named after the source. The single bar evaluates both operands,
                // which gives the same result here.
                if (!dir.Exists | compress)
                {
                    directory = ((string[])lstOrig[i])[1];
                }
                CopyDirectory(origen, directory, ref Excluded, parameters);

                //Si el BackUp es diferencial, hacer todas las operaciones necesarias
                if (parameters.ContainsKey("fromDate"))
                {
                    // Empty folders are pruned before the upload, because CopyDirectory creates
                    // every target folder even when no file in it was newer than fromDate.
                    DeleteEmptyDirectories(directory); //Depura directorios vacios
                    // lastSync.txt goes in the parent of the mirror folder, for example
                    // "D:\Bk\Docs" writes "D:\Bk\lastSync.txt". The "/" in the format is replaced
                    // by the current culture's date separator.
                    File.WriteAllText(directory.Substring(0, directory.LastIndexOf("\\")) + "\\lastSync.txt", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")); //Escribe Fecha ultimo Respaldo
                    // The folder is passed as both start and root so that remote names are
                    // relative to it. For example "D:\Bk\Docs\a\b.txt" becomes "\a\b.txt".
                    UploadFilesFTP(directory, directory, parameters); //Sube todo el directorio al servidor FTP
                }
            }
            // parameters has to supply "Timer" and "Link". lblLink is replaced by the caller's
            // LinkLabel, so SetLblVisible and the Tag below act on that control.
            Timer mTimer = (Timer)parameters["Timer"];
            lblLink = (LinkLabel)parameters["Link"];
            //**************RespaldoBD
            ArrayList dbList = (ArrayList)parameters["DBList"];
            //Cada base en su propio try, para que un error no detenga el respaldo de las demas
            for(int i=0;i<dbList.Count;i++)
            try
            {
                string dumpPath = parameters["DumpPath"].ToString();
                string dbPath = parameters["DBPath"].ToString();
                {
                    string[] dbData = (string[])dbList[i];
                    string dbName = dbData[0];
                    string dbServer = dbData[1];
                    string dbPort = dbData[2];
                    string dbUser = dbData[3];
                    string dbPass = dbData[4];
                    //Creando BackUP
                    string postgresPath;
                    ProcessStartInfo dumpInfo = null;
                    try
                    {
                        //Preparando la ejecucion de pg_dump, la contraseña va solo en el entorno del proceso
                        postgresPath = dumpPath + "\\pg_dump.exe";
                        // The dump name is the database name plus the unaccented abbreviated
                        // weekday of the current culture. There is one file per weekday, and the
                        // same weekday's file is overwritten a week later.
                        string dumpArgs = " -h " + dbServer + " -p " + dbPort + " -U " + dbUser + " -F c -b -v -f " + "\"" + dbPath + "\\" + dbName + unaccent(DateTime.Now.ToString("ddd")) + ".backup\" \"" + dbName + "\"";
                        dumpInfo = new ProcessStartInfo(postgresPath, dumpArgs);
                        dumpInfo.UseShellExecute = false;
                        // EnvironmentVariables can only be applied when UseShellExecute is false.
                        // The password reaches pg_dump through its environment instead of its
                        // argument list.
                        dumpInfo.EnvironmentVariables["PGPASSWORD"] = dbPass;
                    }
                    catch (Exception ex)
                    {
                        ex.ToString();
                    }
                    //ejecucion del exe, espero a que termine el proceso
                    Process.Start(dumpInfo).WaitForExit();
                    //Elimina el archivo de las credenciales
                    File.Delete(dbPath + "\\post.pw");
                    //Depues de crear el respaldo, lo subo a ala nube
                    AmazonS3Config amazon_config = new AmazonS3Config();
                    amazon_config.RegionEndpoint = RegionEndpoint.USEast1;
                    AmazonS3Client s3Client = new AmazonS3Client("YOUR_AWS_ACCESS_KEY_ID", "YOUR_AWS_SECRET_ACCESS_KEY", amazon_config);
                    PutObjectRequest request = new PutObjectRequest();
                    request.BucketName = "dbbackup-bucket-example";
                    // This path has to be built the same way as the -f argument in dumpArgs, or
                    // the upload will not find the dump.
                    request.FilePath = dbPath + "\\" + dbName + unaccent(DateTime.Now.ToString("ddd")) + ".backup";
                    // Object key "<db>/<db><weekday>.backup", so the bucket also holds one object
                    // per weekday for each database.
                    request.Key = dbName + "/" + dbName + unaccent(DateTime.Now.ToString("ddd")) + ".backup";
                    s3Client.PutObject(request);
                    //Elimino el archivo Local de respaldo
                    if(parameters["DelLocalFile"].ToString() == "True")
                        File.Delete(dbPath + "\\" + dbName + unaccent(DateTime.Now.ToString("ddd")) + ".backup");
                }
            }
            catch (Exception ex)
            {
                noErrors = false;
                log += "Error al respaldar BD: " + Environment.NewLine + ex.Message + Environment.NewLine;
            }
            //**************RespaldoBD finaliza
            try
            {
                // FileMode.Create truncates an existing log of the same name.
                FileStream oFileStream = new FileStream(fileName, FileMode.Create);
                StreamWriter oStreamWriter = new StreamWriter(oFileStream);
                //Termina copia de archivos
                if (log == "")
                    log = "No hubo cambios en los archivos a respaldar" + Environment.NewLine + Environment.NewLine;
                // "#,###" prints nothing for zero. 1234 prints "1,234" with the culture's group
                // separator.
                log += totalfiles.ToString("#,###") + " Archivos Comprobados" + Environment.NewLine;
                TimeSpan sp = (System.DateTime.Now - initTime);
                log += "Tiempo Transcurrido: ";
                // Only non-zero hours and minutes are printed. Seconds are always printed, for
                // example "1 horas 5 minutos 3 segundos".
                if (sp.Hours > 0)
                    log += sp.Hours + " horas ";
                if (sp.Minutes > 0)
                    log += sp.Minutes + " minutos ";
                if (sp.Seconds >= 0)
                    log += sp.Seconds + " segundos";
                log += Environment.NewLine;
                oStreamWriter.Write(log);
                oStreamWriter.Flush();
                oStreamWriter.Close();
                oFileStream.Close();
            }catch (DirectoryNotFoundException ex)
            {
                ex.ToString();
                errMsg = "No se encontró el directorio destino para crear el archivo de Log";
                noErrors = false;
            }catch (Exception ex)
            {
                errMsg = ex.ToString();
                noErrors = false;
            }
            if (noErrors)
            {
                notIcon.BalloonTipText = "Back Up Terminado Exitosamente\nA las " + System.DateTime.Now.ToString("hh:mm:ss tt' del Día ' dd-MMM-yyyy ");
                notIcon.BalloonTipTitle = "Back Up Exitoso";
                notIcon.BalloonTipIcon = ToolTipIcon.Info;
                notIcon.ShowBalloonTip(int.MaxValue);
            }
            else
            {
                notIcon.BalloonTipText = "Ocurrieron Errores al realizar el Back Up\n" + errMsg + "\nA las " + System.DateTime.Now.ToString("hh:mm:ss tt' del Día ' dd-MMM-yyyy ");
                notIcon.BalloonTipTitle = "Error en Back Up";
                notIcon.BalloonTipIcon = ToolTipIcon.Error;
                notIcon.ShowBalloonTip(int.MaxValue);
                SetText("Error en el Respaldo");
            }
            // Removing the handler before adding it keeps exactly one subscription across repeated
            // runs. Removing a handler that was never added does nothing.
            notIcon.BalloonTipClicked -= new EventHandler(notIcon_BalloonTipClicked);
            notIcon.BalloonTipClicked += new EventHandler(notIcon_BalloonTipClicked);
            // The caller's timer is stopped once the run has finished, whether or not it
            // succeeded.
            mTimer.Enabled = false;
            SetLblVisible(true);
            // The Tag carries the log path for the link's click handler.
            lblLink.Tag = fileName;
        }

        /// <summary>
        /// Cuando se le da click al globo, muestra el Log realizado en el Back Up
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void notIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            try
            {
                // Starting a .log path opens it in its associated program. A failure to open it is
                // ignored.
                System.Diagnostics.Process.Start(fileName);
            }
            catch(Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Elimina los directorios vacios del backUp
        /// </summary>
        /// <param name="startLocation"></param>
        private void DeleteEmptyDirectories(string startLocation)
        {
            // Children are handled before their parent, so a folder emptied by pruning its
            // subfolders is removed in the same pass. The start folder itself is never deleted.
            foreach (var directory in Directory.GetDirectories(startLocation))
            {
                DeleteEmptyDirectories(directory);
                if (Directory.GetFiles(directory).Length == 0 &&
                    Directory.GetDirectories(directory).Length == 0)
                {
                    // Non-recursive delete throws if the folder is not empty. The check just above
                    // keeps that from happening.
                    Directory.Delete(directory, false);
                }
            }
        }

        /// <summary>
        /// Sube todos los archivos del directorio de backup a un servidor FTP
        /// </summary>
        private void UploadFilesFTP(string startLocation, string targetDir, Hashtable parameters)
        {
            // Files are sent before subfolders, each with its own WebClient. One failed upload is
            // logged and does not stop the others.
            foreach (var file in Directory.GetFiles(startLocation))
            {
                WebClient webclient = new WebClient();
                try
                {
                    // The remote name is the file path with the mirror root removed.
                    string remoteFile = file.Replace(targetDir, "");
                    webclient.UploadFile("ftp://" + parameters["FTPu"] + ":" + parameters["FTPp"] + "@" + parameters["FTP"] + "/" + parameters["FTPdir"] + "/" + remoteFile, file); //Se le dan los campos correspondientes para la seleccion del Servidor y el upload de archivos
                    SetText("Archivo " + file + " subido al servidor");
                    log += "Archivo Subido : " + file + Environment.NewLine;
                }catch (Exception ex)
                {
                    SetText("Error al subir archivo " + file + " al servidor");
                    log += "Error al subir archivo " + file + Environment.NewLine;
                    noErrors = false;
                }
                webclient.Dispose();
            }
            foreach (var directory in Directory.GetDirectories(startLocation))
            {
                UploadFilesFTP(directory, targetDir, parameters);
            }
        }

        /// <summary>
        /// Funcion que copia directorios, se puede usar parametros OPCIONALES de configuracion
        /// para copiar archivos diferénciales
        /// </summary>
        /// <param name="SourceDirectory">Corresponde al Nombre de directorio donde va a ir la lista de 
        /// Directorios y Subdirectorios que se van a copiar</param>
        /// <param name="TargetDirectory">Es la ruta de destino</param>
        /// <param name="Excluded"></param>
        /// <param name="parameters"></param>
        public void CopyDirectory(string SourceDirectory, string TargetDirectory, ref ArrayList excluded, Hashtable parameters)
        {
            // Each local is the negation of its stored setting. A stored True for showCheck
            // selects the bar counter instead of a per-file status line.
            bool showCheck = !Convert.ToBoolean(parameters["showCheck"].ToString());
            // A stored True for askReadOnly clears read-only destinations without asking. A stored
            // False prompts the user each time.
            bool askReadOnly = !Convert.ToBoolean(parameters["askReadOnly"].ToString());
            DirectoryInfo source = new DirectoryInfo(SourceDirectory);
            DirectoryInfo target = new DirectoryInfo(TargetDirectory);
            //***********************************
            bool obtainFromFile = false; //Si es True significa que el directorio actual en el que estoy parado
            //sera respaldado con ZIp, por lo tanto el SourceDirectory es solo un archivo
            bool compress=false;
            if (parameters.ContainsKey("compress"))
                compress = Convert.ToBoolean(parameters["compress"]);
            // A path that is not an existing directory is handled as one file. It is copied or
            // zipped by itself and there is no recursion.
            if (!source.Exists)
            {
                obtainFromFile = true;
            }
            //***********************************
            //Si el archivo actual es un archivo excluido, no sera considerado para copia
            else
            {
                // An exclusion is consumed when it matches, so each entry skips only its first
                // exact, case-sensitive match. GenerateBackup rebuilds the list on every run. An
                // excluded directory returns before its target folder is created.
                for (int i = 0; i < excluded.Count; i++)
                {
                    if (SourceDirectory == excluded[i].ToString())
                    {
                        excluded.RemoveAt(i);
                        return;
                    }
                }
            }
            //***********************************
            //En caso de no existir el diectorio copiado lo crea.
            if (!target.Exists)
            {
                try
                {
                    target.Create();
                    SetText("Creando Directorio " + target);
                    //Si el BackUp es Diferencial, no me guarda la creacion de carpetas, me espero a que un archivo de una carpeta
                    //Y luego crea dicha carpeta
                    if(!parameters.ContainsKey("fromDate"))
                        log += "Directorio Creado: " + target + Environment.NewLine;
                }catch(Exception ex){
                    noErrors = false;
                    log += "Error Creando Directorio: " + target + " " + ex.ToString() + Environment.NewLine;
                }
                
            }
            //*******************Zip************************
            if (compress)
            {
                try
                {
                    // The check avoids a doubled separator. Source "C:\Data\Docs" with target
                    // "D:\Bk" gives "D:\Bk\Docs.zip".
                    if (TargetDirectory.EndsWith("\\"))
                        ZipFile(TargetDirectory + SourceDirectory.Substring(SourceDirectory.LastIndexOf("\\") + 1) + ".zip", SourceDirectory);
                    else
                        ZipFile(TargetDirectory + "\\" + SourceDirectory.Substring(SourceDirectory.LastIndexOf("\\") + 1) + ".zip", SourceDirectory);
                }
                catch (Exception ex)
                {
                    log += "Error al Comprimir " + SourceDirectory + " Error: " + ex.Message;
                    noErrors = false;
                    ex.ToString();
                }
            }
            //*********************************Normal
            else
            {
                try
                {
                    FileInfo[] Files;

                    //Por si el  origen es solo un archivo
                    if (obtainFromFile)
                    {
                        Files = new FileInfo[1];
                        Files[0] = new FileInfo(SourceDirectory);
                    }
                    else
                    {
                        Files = source.GetFiles();
                    }
                    for (int i = 0; i < Files.Length; i++)
                    {
                        //Si el archivo actual es un archivo excluido, no sera considerado para copia
                        bool isExcluded = false;
                        for (int n = 0; n < excluded.Count; n++)
                        {
                            if (Files[i].FullName == excluded[n].ToString())
                            {
                                excluded.RemoveAt(n);
                                isExcluded = true;
                                break;
                            }
                        }
                        if (!isExcluded)
                        {
                            string fileDestiny = TargetDirectory + "\\" + Files[i].Name;
                            //Verifico que el archivo Destino exista
                            if (System.IO.File.Exists(fileDestiny))
                            {
                                // Only a source that is strictly newer than the destination
                                // overwrites it. Equal or older timestamps leave the destination
                                // untouched.
                                DateTime DestLastWrite = System.IO.File.GetLastWriteTime(fileDestiny);
                                DateTime OriginLastWrite = System.IO.File.GetLastWriteTime(Files[i].FullName);
                                if (showCheck)
                                    SetText("Comprobando " + fileDestiny);
                                else
                                {
                                    // count and totalfiles only advance in bar mode and only for
                                    // files that already exist at the destination. totalfiles is
                                    // the figure reported as "Archivos Comprobados".
                                    count++;
                                    totalfiles++;
                                    if (count == 1)
                                        SetText(bar);
                                    // One "|" is added every 50 files. At 20000 files the bar has
                                    // 401 characters and starts again from a single "|".
                                    if (count % 50 == 0)
                                    {
                                        bar += "|";
                                        SetText(bar);
                                        if (count == 20000)
                                        {
                                            bar = "|";
                                            count = 0;
                                        }
                                    }
                                }
                                //Si el archivo origen fue modificado despues de la fecha del archivo destino, lo puedo reemplazar, sino lo dejo como esta
                                //ya que el archivo esta igual que el archivo origen, por lo tanto no lo modifico.
                                if (DateTime.Compare(OriginLastWrite, DestLastWrite) > 0)
                                {
                                    try
                                    {
                                        bool continueWith = true;
                                        FileInfo DestFile = new FileInfo(fileDestiny);
                                        if ((DestFile.Attributes & FileAttributes.ReadOnly) != 0)
                                        {
                                            if (askReadOnly)
                                            {
                                                if (MessageBox.Show("El Archivo Destino \n" + fileDestiny + "\n es de Solo Lectura, desea reemplazarlo de todas formas?", "Reemplazar Archivo Solo Lectura", MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Asterisk) == DialogResult.Cancel)
                                                {
                                                    continueWith = false;
                                                }
                                                //Si no cancela el mensaje, y el archivo es solo lectura, le da los permisos necesarios para quitarle
                                                //ese estado
                                                else
                                                {
                                                    // File.Copy with overwrite fails on a read-only
                                                    // destination, so the attribute is cleared before
                                                    // the copy.
                                                    System.IO.File.SetAttributes(fileDestiny, FileAttributes.Normal);
                                                }
                                            }
                                            else//En caso de que el check AskReadOnly este marcado, no le pregunta nada y lo pone a normal
                                            {
                                                // If clearing the attribute fails, the copy that
                                                // follows raises the error, and the outer catch logs
                                                // it.
                                                try
                                                {
                                                    System.IO.File.SetAttributes(fileDestiny, FileAttributes.Normal);
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                        //Verificacion de si es o no solo lectura        
                                        if (continueWith)
                                        {
                                            System.IO.File.Copy(Files[i].FullName, fileDestiny, true);
                                            log += "Archivo Reemplazado: " + fileDestiny + Environment.NewLine;
                                            SetText("Reemplazando " + fileDestiny);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        noErrors = false;
                                        log += "Error Reemplazando: " + fileDestiny + " " + ex.ToString() + Environment.NewLine;
                                    }
                                }
                            }
                            else
                            {
                                //Si el archivo no existe en el destino, lo copia
                                try
                                {
                                    //Si el BackUp es diferencial, solo copia los archivos que sean diferentes
                                    if (parameters.ContainsKey("fromDate"))
                                    {
                                        DateTime OriginLastWrite = System.IO.File.GetLastWriteTime(Files[i].FullName);
                                        DateTime FromDate = Convert.ToDateTime(parameters["fromDate"]);
                                        //Si el archivo origen fue modificado despues de la fecha del ultimo respaldo, lo copia, sino lo deja como esta
                                        if (DateTime.Compare(OriginLastWrite, FromDate) > 0)
                                        {
                                            bool continueWith = true;
                                            FileInfo DestFile = new FileInfo(fileDestiny);
                                            if (DestFile.Exists && (DestFile.Attributes & FileAttributes.ReadOnly) != 0)
                                            {
                                                if (askReadOnly)
                                                {
                                                    if (MessageBox.Show("El Archivo Destino \n" + fileDestiny + "\n es de Solo Lectura, desea reemplazarlo de todas formas?", "Reemplazar Archivo Solo Lectura", MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Asterisk) == DialogResult.Cancel)
                                                    {
                                                        continueWith = false;
                                                    }
                                                    //Si no cancela el mensaje, y el archivo es solo lectura, le da los permisos necesarios para quitarle
                                                    //ese estado
                                                    else
                                                    {
                                                        System.IO.File.SetAttributes(fileDestiny, FileAttributes.Normal);
                                                    }
                                                }
                                                else//En caso de que el check AskReadOnly este marcado, no le pregunta nada y lo pone a normal
                                                {
                                                    try
                                                    {
                                                        System.IO.File.SetAttributes(fileDestiny, FileAttributes.Normal);
                                                    }
                                                    catch
                                                    {
                                                    }
                                                }
                                            }
                                            //Verificacion de si es o no solo lectura        
                                            if (continueWith)
                                            {
                                                System.IO.File.Copy(Files[i].FullName, fileDestiny, true);
                                                log += "Archivo Reemplazado: " + fileDestiny + Environment.NewLine;
                                                SetText("Reemplazando " + fileDestiny);
                                            }
                                        }
                                    }
                                    else//Si no es diferencial copia todos los archivos independientemente de su fecha
                                    {
                                        System.IO.File.Copy(Files[i].FullName, fileDestiny, true);
                                        log += "Archivo Creado: " + fileDestiny + Environment.NewLine;
                                        SetText("Creando Archivo " + fileDestiny);
                                    }
                                }catch(Exception ex){
                                    noErrors = false;
                                    log += "Error Creando: " + fileDestiny + " " + ex.ToString() + Environment.NewLine;
                                }
                            }
                        }
                    }
                    //Si no se est Obtieniendo el directorio por archivo, es decir es un directorio, lo copia recursivamente
                    if (!obtainFromFile)
                    {
                        DirectoryInfo[] Directories;
                        Directories = source.GetDirectories();
                        for (int i = 0; i < Directories.Length; i++)
                            CopyDirectory(Directories[i].FullName, target.FullName + "\\" + Directories[i].Name,
                                    ref excluded, parameters);

                    }
                }catch(Exception ex){
                    // Any exception while listing or copying stops the rest of this folder and its
                    // subfolders. Only the target path is logged.
                    noErrors = false;
                    log += "Error Leyendo Directorio: " + target + " " + ex.ToString() + Environment.NewLine;
                }
            }
        }
        /// <summary>
        /// Funcion usada para comprimir los archivos por directorio todo encapsulado en un zip
        /// </summary>
        /// <param name="filename">Archivo zip resultante</param>
        /// <param name="directory">Directorio a comprimir</param>
        public void ZipFile(string filename, string directory)
        {
            //********************************
            ZipOutputStream stream = new ZipOutputStream(File.Create(filename));
            log += "Archivo Compreso: " + filename + Environment.NewLine;
            // SharpZipLib levels run from 0 (store) to 9 (best).
            stream.SetLevel(5);
            string replacePath = "";
            DirectoryInfo source = new DirectoryInfo(directory);

            bool obtainFromFile = false; //Si es True significa que el directorio actual en el que estoy parado
            //Comprimir solo un archivo

            if (!source.Exists)
            {
                obtainFromFile = true;
            }
            // The parent path, including its trailing backslash, is stripped from entry names so
            // that entries start with the folder name. For example "C:\Data\Docs\a.txt" becomes
            // "Docs\a.txt".
            if (!obtainFromFile)
                replacePath = directory.Substring(0, directory.LastIndexOf("\\") + 1);
            try
            {
                AddFiles(directory, ref stream, replacePath);

                // Finish writes the zip central directory, and without it the archive cannot be
                // read. Close in finally releases the file even when adding entries fails.
                stream.Finish();
            }
            finally
            {
                stream.Close();
            }
        }
        /// <summary>
        /// Funcion que añade los archivos al directorio Zip
        /// </summary>
        /// <param name="directory">Directorio a añadir</param>
        /// <param name="s">es el stream que toma los archivos a comprimir</param>
        /// <param name="replacePath">Esta opción se usa cuando el WriteEntry inserta todo el path del archivo, entonces
        /// este parámetro sirve para reemplazar la ruta. Originalmente se debía mandar: replacePath = directory.Substring(0, directory.LastIndexOf("\\") + 1);
        /// pero se cambio por si se deja de usar en un futuro</param>
        private void AddFiles(string directory, ref ZipOutputStream s, string replacePath)
        {
            FileInfo[] Files;
            DirectoryInfo source = new DirectoryInfo(directory);

            bool obtainFromFile = false; //Si es True significa que el directorio actual en el que estoy parado
            //Comprimir solo un archivo

            if (!source.Exists)
            {
                obtainFromFile = true;
            }
            //Comprimir archivos en un directorio
            if (obtainFromFile)
            {
                Files = new FileInfo[1];
                Files[0] = new FileInfo(directory);
            }
            else
                Files = source.GetFiles();
            foreach (FileInfo file in Files)
            {
                using (FileStream reader = File.OpenRead(file.FullName))
                {
                    // For a directory source, the parent path is removed from each entry name as
                    // shown in ZipFile.
                    string filename = file.FullName.Replace(replacePath, "");
                    //Crea la entrada del archivo dentro del zip
                    ZipEntry entry = new ZipEntry(filename);
                    // PutNextEntry starts the entry, and the bytes copied next become its content.
                    s.PutNextEntry(entry);
                    SetText("Comprimiendo " + file.FullName);

                    reader.CopyTo(s);
                }
            }
            //Comprimir directorios si hay directorios dentro del directorio
            if (!obtainFromFile)
            {
                DirectoryInfo[] Directories;
                Directories = source.GetDirectories();
                for (int i = 0; i < Directories.Length; i++)
                    AddFiles(Directories[i].FullName, ref s, replacePath);
            }
        }
        /// <summary>
        /// Funcion para actualizar los archivos de Box y OneDrive, quitandoles el (usuario@mail) final
        /// </summary>
        /// <param name="parameters"></param>
        public void updateFiles(Hashtable parameters)
        {
            SetText("Actualizando...");
            string SourceDirectory = parameters["BoxPath"].ToString();
            // BoxPath is concatenated without a separator, so it has to end in a backslash for the
            // log to land inside that folder.
            fileName = SourceDirectory + "BackupLog " + DateTime.Now.ToString("ddd") + ".log";
            initTime = DateTime.Now;
            Timer mTimer = (Timer)parameters["Timer"];
            lblLink = (LinkLabel)parameters["Link"];
            // The log file is written only after the whole tree has been walked, so it includes
            // every rename entry.
            doUpdate(SourceDirectory);
            try
            {
                FileStream oFileStream = new FileStream(fileName, FileMode.Create);
                StreamWriter oStreamWriter = new StreamWriter(oFileStream);
                //Termina copia de archivos
                if (log == "")
                    log = "No hubo cambios en los archivos a respaldar" + Environment.NewLine + Environment.NewLine;
                log += totalfiles.ToString("#,###") + " Archivos Comprobados" + Environment.NewLine;
                TimeSpan sp = (System.DateTime.Now - initTime);
                log += "Tiempo Transcurrido: ";
                if (sp.Hours > 0)
                    log += sp.Hours + " horas ";
                if (sp.Minutes > 0)
                    log += sp.Minutes + " minutos ";
                if (sp.Seconds >= 0)
                    log += sp.Seconds + " segundos";
                log += Environment.NewLine;
                oStreamWriter.Write(log);
                oStreamWriter.Flush();
                oStreamWriter.Close();
                oFileStream.Close();
            }
            catch (DirectoryNotFoundException ex)
            {
                ex.ToString();
                errMsg = "No se encontró el directorio destino para crear el archivo de Log";
                noErrors = false;
            }
            catch (Exception ex)
            {
                errMsg = ex.ToString();
                noErrors = false;
            }
            if (noErrors)
            {
                notIcon.BalloonTipText = "Actualizción Terminada Exitosamente\nA las " + System.DateTime.Now.ToString("hh:mm:ss tt' del Día ' dd-MMM-yyyy ");
                notIcon.BalloonTipTitle = "Actualización Exitosa";
                notIcon.BalloonTipIcon = ToolTipIcon.Info;
                notIcon.ShowBalloonTip(int.MaxValue);
            }
            else
            {
                notIcon.BalloonTipText = "Ocurrieron Errores al realizar el Update\n" + errMsg + "\nA las " + System.DateTime.Now.ToString("hh:mm:ss tt' del Día ' dd-MMM-yyyy ");
                notIcon.BalloonTipTitle = "Error en Update";
                notIcon.BalloonTipIcon = ToolTipIcon.Error;
                notIcon.ShowBalloonTip(int.MaxValue);
                SetText("Error en el update");
            }
            notIcon.BalloonTipClicked -= new EventHandler(notIcon_BalloonTipClicked);
            notIcon.BalloonTipClicked += new EventHandler(notIcon_BalloonTipClicked);
            mTimer.Enabled = false;
            SetLblVisible(true);
            lblLink.Tag = fileName;
        }
        /// <summary>
        /// This keeps the weekday part ASCII in file names and keys, for example "sáb" becomes
        /// "sab". Only acute-accented vowels in both cases are replaced.
        /// </summary>
        public string unaccent(string text)
        {
            return text.Replace("á","a").Replace("é","e").Replace("í","i").Replace("ó","o").Replace("ú","u")
                .Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U");
        }
        public void doUpdate(string SourceDirectory)
        {
            DirectoryInfo source = new DirectoryInfo(SourceDirectory);

            bool obtainFromFile = false; //Si es True significa que el directorio actual en el que estoy parado
            //Comprimir solo un archivo

            if (!source.Exists)
            {
                obtainFromFile = true;
            }
            try
            {
                FileInfo[] Files;

                //Por si el  origen es solo un archivo
                if (obtainFromFile)
                {
                    Files = new FileInfo[1];
                    Files[0] = new FileInfo(SourceDirectory);
                }
                else
                {
                    Files = source.GetFiles();
                }
                for (int i = 0; i < Files.Length; i++)
                {
                    // Only names carrying one of the two suffixes are renamed. Removing the suffix
                    // gives the name the file should have.
                    if (Files[i].FullName.Contains(" (usuario.respaldo@gmail.com)") || Files[i].FullName.Contains(" (usuario.respaldo@gmail.com 2)"))
                    {
                        string fileDestiny = Files[i].FullName.Replace(" (usuario.respaldo@gmail.com)", "");
                        fileDestiny = fileDestiny.Replace(" (usuario.respaldo@gmail.com 2)", "");
                        // Any existing file at the target name is removed first because File.Move
                        // throws when the destination exists. File.Delete does nothing if that
                        // file is missing.
                        System.IO.File.Delete(fileDestiny);
                        log += "Archivo Elimiando: " + fileDestiny + Environment.NewLine;
                        SetText("Elimiando " + fileDestiny);
                        System.IO.File.Move(Files[i].FullName, fileDestiny);
                        log += "Renombrando: " + Files[i].FullName + Environment.NewLine;
                        SetText("Renombrado " + Files[i].FullName);
                    }
                    // Unlike in CopyDirectory, every file visited is counted, renamed or not.
                    count++;
                    totalfiles++;
                    if (count == 1)
                        SetText(bar);
                    if (count % 50 == 0)
                    {
                        bar += "|";
                        SetText(bar);
                        if (count == 20000)
                        {
                            bar = "|";
                            count = 0;
                        }
                    }
                }
                //Si no se est Obtieniendo el directorio por archivo, es decir es un directorio, lo recorre recursivamente
                if (!obtainFromFile)
                {
                    DirectoryInfo[] Directories;
                    Directories = source.GetDirectories();
                    for (int i = 0; i < Directories.Length; i++)
                        doUpdate(Directories[i].FullName);

                }
            }
            catch (Exception ex)
            {
                noErrors = false;
                log += "Error: " + ex.ToString() + Environment.NewLine;
            }
        }
    }
}
