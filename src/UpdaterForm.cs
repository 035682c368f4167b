/*
 * Applies a downloaded update on a worker thread. It ends any running process with the configured
 * server name and reads the manifest _MetaData.xml from the Update folder. For each package whose
 * number is above the highest one recorded in sys_upd, it runs the package's .sql scripts against
 * the database. It then copies each package's files over the install folder. Form_updater_Load
 * must run first: it builds the shared SqlConnection CN, which openSC, ExecuteSQL, addSupd and
 * readMaxSys_Upd all use. At the end bgw_DoWork deletes the updater and the Update folder,
 * relaunches the main application with -update and closes the form.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;


public partial class UpdaterForm : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Set by Form_updater_Load when the server is a LocalDB instance; openSC and the password
    /// branch depend on it.
    /// </summary>
    bool is_localDB = false;
    /// <summary>
    /// UpdateStartPath is rewritten for each manifest row in bgw_DoWork to point at that package's
    /// folder; UpdateOldPath is the install folder that package files are copied into.
    /// </summary>
    string WinUpServerName = "elvetroUpdater",
            UpdateStartPath = System.Windows.Forms.Application.StartupPath + @"\Update\",
            UpdateOldPath = System.Windows.Forms.Application.StartupPath + @"\",
            AppStartPath = System.Windows.Forms.Application.StartupPath + @"\newsiktsoftware.exe";

    /// <summary>
    /// Passed as the command-line argument when the main application is started at the end of
    /// bgw_DoWork.
    /// </summary>
    string ParametersWinUpServer = "-update";


    /// <summary>
    /// Connection string, filled in by Form_updater_Load and rewritten by openSC on the LocalDB
    /// retry.
    /// </summary>
    string strURL = string.Empty;
    /// <summary>
    /// Single shared connection; each script execution opens and then closes it rather than keeping
    /// it open.
    /// </summary>
    private SqlConnection CN;

    string DB_Username = string.Empty;
    string DB_Server = string.Empty;

    string logSeparator = "----------------------------------------";

    public UpdaterForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shifts each character up by twice its 1-based position: for "AB", 'A' (65) becomes 67 and
    /// 'B' (66) becomes 70, giving "CF". char.ConvertFromUtf32 throws if a shifted value lands in
    /// the surrogate range.
    /// </summary>
    private string StartEncrypt(string str)
    {
        string tmpStr = string.Empty;
        for (int i = 0; i < str.Length; i++)
        {
            tmpStr += char.ConvertFromUtf32(str[i] + (i + 1) * 2);
        }
        return tmpStr;
    }

    // декодирование
    private string Decrypt(string encrString)
    {
        byte[] encryptKeyBytes;
        // Input must be Base64; a malformed string throws FormatException, and Form_updater_Load
        // does not catch it.
        byte[] dataToDecrypt = Convert.FromBase64String(encrString);

        string strEncryptKey = StartEncrypt("ENCRYPT_KEY_PLACEHOLDER");

        MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();
        // The 16-byte MD5 hash of the UTF-32 bytes of the shifted key text becomes the Triple DES
        // key.
        encryptKeyBytes = HashProvider.ComputeHash(UTF32Encoding.UTF32.GetBytes(strEncryptKey));
        HashProvider.Clear();

        TripleDESCryptoServiceProvider TDESAlgorithm = new TripleDESCryptoServiceProvider();
        TDESAlgorithm.Key = encryptKeyBytes;
        // ECB mode and ISO 10126 padding must match how the ciphertext was made, or
        // TransformFinalBlock throws CryptographicException.
        TDESAlgorithm.Mode = CipherMode.ECB;
        TDESAlgorithm.Padding =PaddingMode.ISO10126;
        byte[] dataToDecryptBytes = TDESAlgorithm.CreateDecryptor().TransformFinalBlock(dataToDecrypt, 0, dataToDecrypt.Length);
        TDESAlgorithm.Clear();

        // The plaintext is decoded as UTF-32, so it must have been encrypted from UTF-32 bytes.
        return UTF32Encoding.UTF32.GetString(dataToDecryptBytes);
    }
    //открыть соединение
    private bool openSC()
    {
        // At most two attempts; the second happens only after a failure against the one named
        // LocalDB instance.
        for (int cnct = 0; cnct < 2; cnct++)
        {
            try
            {
                CN.Open();
            }
            catch (SqlException ex)
            {
                // Only that named instance triggers a retry. Any other SqlException is logged and
                // the method returns false; exceptions of other types are not caught here.
                if ((is_localDB && DB_Server.Trim() == (@"(LOCALDB)\YA))mJshR4tg6)}#mwVm=-(TJ[mI4J7))™JDzm6E┴\mmmm_AVAP")))
                {
                    DB_Server = @"(LOCALDB)\MSSQLLocalDB";                       

                    strURL = strURL.Replace(@"(LOCALDB)\YA))mJshR4tg6)}#mwVm=-(TJ[mI4J7))™JDzm6E┴\mmmm_AVAP", DB_Server);                       

                    // A fresh SqlConnection replaces CN so that the rewritten connection string
                    // takes effect, and continue makes the second attempt.
                    CN = new SqlConnection(strURL);

                    continue;
                }

                logEx("Cannot connect to the server: " + ex.Message);
                return false;
            }

            // Reached only after a successful Open; leaves the loop so the method returns true.
            break;
        }

        return true;
    }
    //закрыть соединение
    private bool closeSC()
    {
        try
        {
            CN.Close();
        }
        catch (SqlException ex)
        {

            logEx(ex.Message);
            return false;
        }
        return true;
    }
    //выполняет запрос
    private bool ExecuteSQL(string query)
    {
        // The whole file runs as one command inside its own transaction. CommandTimeout is in
        // seconds, so 6000 allows 100 minutes. CN must already be open, or BeginTransaction
        // throws.
        SqlCommand cmd = new SqlCommand(query, CN);
        cmd.CommandTimeout = 6000;
        SqlTransaction trans = CN.BeginTransaction();
        cmd.Transaction = trans;          
        try
        {
            cmd.ExecuteNonQuery();
        }
        catch (SqlException ex)
        {
            try
            {
                // A failing Rollback is swallowed so that the original SQL error is the one
                // logged.
                trans.Rollback();
            }
            catch { }
            
            logEx(ex.Message);
            logEx(logSeparator);
            // The connection is closed on failure, so callers then find CN not open.
            CN.Close(); 
            return false;
        }

        cmd.Dispose();
        trans.Commit();

        return true;
    }
    //вносит информацию о выполнении скриптов
    private bool addSupd(int id_script)
    {
        // Records a package number as applied; readMaxSys_Upd reads the highest such number so
        // that applied packages are skipped.
        SqlCommand cmd = new SqlCommand(@"Insert into sys_upd (id_upd_script) values (@id_upd_script)", CN);
        cmd.Parameters.AddWithValue("@id_upd_script", id_script.ToString());
        cmd.CommandTimeout = 600;

        try
        {
            cmd.ExecuteNonQuery();
        }
        catch (SqlException ex)
        {

            logEx(ex.Message);
            logEx(logSeparator);              
            CN.Close();
            return false;
        }

        cmd.Dispose();
        return true;
    }
    //читает max
    private int readMaxSys_Upd()
    {
        int id = 0;

        // max() returns NULL on an empty table, which arrives as DBNull and leaves id at 0, so
        // every package counts as new.
        SqlCommand cmd = new SqlCommand(@"select max(id_upd_script) from sys_upd", CN);
        cmd.CommandTimeout = 600;

        try
        {
            object rp = cmd.ExecuteScalar();
            if (rp != null && rp != DBNull.Value)
            {
                id = Convert.ToInt32(rp);
            }
            
        }
        catch (SqlException ex)
        {
            logEx(ex.Message);
            logEx(logSeparator);
            CN.Close();
            // A query error also yields 0 and closes the connection.
            return 0;
        }

        cmd.Dispose();
        return id;
    }
    //выводит лог
    private void logEx(string s)
    {
        // bgw_DoWork calls this from a worker thread, so the call is passed to the UI thread
        // before the text box is touched.
        if (InvokeRequired) { Invoke(new Action<string>(logEx), s); return; }
        richTextBox_exceptions.Text = richTextBox_exceptions.Text + s + System.Environment.NewLine;
        richTextBox_exceptions.SelectionStart = richTextBox_exceptions.Text.Length - 1;
        richTextBox_exceptions.ScrollToCaret();
    }
    //процесс
    private void bgw_DoWork(object sender, DoWorkEventArgs e)
    {
        // Set on any import or copy failure; it stops the processing of later packages and skips
        // copying the updater.
        bool imp_err = false;
        Thread.Sleep(1000);
        Process[] processes = Process.GetProcesses();
        logEx("Searching for running processes...");
                 
        // Each process whose name equals WinUpServerName is killed and awaited so its files are
        // unlocked before copying; failures are only logged.
        foreach (Process proc in processes)
        {
            if (proc.ProcessName == WinUpServerName)
            {
                try
                {
                    proc.Kill();                    
                    proc.WaitForExit();
                }
                catch (Exception pex)
                {
                    logEx("Process error: " + pex.Message);
                }
            }
        }
        
        logEx(logSeparator);

        Thread.Sleep(1000);
        //читаем файл обновления
        DataSet ds = new DataSet();           
        try
        {
            // A missing manifest or folder raises an IOException; the update is then skipped and
            // control goes straight to cleanup and restart.
            ds.ReadXml(UpdateStartPath + "_MetaData.xml", XmlReadMode.Auto);
        }
        catch (IOException ioex)
        {
            imp_err = true;
            logEx(ioex.Message);
        }

        
        
        if (!imp_err)
        {
            DirectoryInfo di;
            FileInfo[] fi;
            int lupd = 0;
            string fileText = string.Empty;
            string relativePath;
            int i;

            // One progress step per manifest row; the manifest must contain MetaRecord elements
            // for this table to exist.
            Invoke(new Action(() => { progressBar_internal.Maximum = ds.Tables["MetaRecord"].Rows.Count; progressBar_internal.Value = 0; }));

            if (ds.Tables["MetaRecord"].Rows.Count > 0)
            {   
                // смотрим, какой максимум в базе новой
                if (CN == null || CN.State != ConnectionState.Open)
                {
                    openSC();
                }

                // lupd stays 0 if the connection could not be opened.
                if(CN != null && CN.State == ConnectionState.Open)
                lupd = readMaxSys_Upd();
            }
         
            foreach (DataRow row in ds.Tables["MetaRecord"].Rows)
            {
                // Reset on every row because the previous row appended its package folder to this
                // path.
                UpdateStartPath = System.Windows.Forms.Application.StartupPath + @"\Update\";

                Invoke(new Action(() => progressBar_internal.Value = progressBar_internal.Value + 1));
               
                // fPath without its last four characters names the package folder, so "pack.zip"
                // gives Update\pack\.
                UpdateStartPath = UpdateStartPath + row["fPath"].ToString().Substring(0, row["fPath"].ToString().Length - 4) + Path.DirectorySeparatorChar;

                int number_script = Convert.ToInt32(row["number_script"]);

                // Scripts run only for packages numbered above the recorded maximum; files are
                // copied for every row regardless.
                if (lupd < number_script)
                {
                    di = new DirectoryInfo(UpdateStartPath);
                    // Takes every .sql file in the package folder and its subfolders, in the order
                    // GetFiles returns them.
                    fi = di.GetFiles("*.sql", System.IO.SearchOption.AllDirectories);
                    fileText = string.Empty;
                    bool SubmitChanges = true;

                    foreach (FileInfo fl in fi)
                    {                                     
                       
                        fileText = string.Empty;
                        StreamReader sr = new StreamReader(fl.FullName, Encoding.UTF8);

                        try
                        {
                            while (sr.Peek() > -1)
                                fileText += sr.ReadLine() + System.Environment.NewLine;
                        }
                        finally
                        {
                            sr.Dispose();
                        }

                        // The connection is closed after each file, so it is reopened here before
                        // each script.
                        if (CN == null || CN.State != ConnectionState.Open)
                        {
                            if (!openSC())
                            {
                                imp_err = true;
                                SubmitChanges = false;
                                break;
                            }
                        }

                            // A failed script does not stop the loop: later files in the package
                            // still run, but SubmitChanges stays false, so the package is not
                            // recorded.
                            if (!ExecuteSQL(fileText.Trim()))
                            {
                                SubmitChanges = false;
                                imp_err = true;
                                Thread.Sleep(100);
                            }

                            if (CN != null && CN.State == ConnectionState.Open)
                                closeSC();
                            
                            try
                            {
                                // Each script is deleted after it is tried, whether it worked or
                                // not, so the copy step below never puts .sql files into the
                                // install folder.
                                fl.Delete();
                            }
                            catch (IOException ioEx)
                            {
                                logEx(ioEx.Message);
                            }
                    }

                    // Stops at the first package that failed; the cleanup at the end removes the
                    // remaining package folders.
                    if (imp_err)
                        break;
                    
                    // The package number is recorded only if the package had scripts and every one
                    // of them succeeded.
                    if (fi.Length != 0)
                        if (SubmitChanges)     
                           if(openSC())
                            addSupd(number_script);                        
                }

                //читаем файлы перелитой структуры
               
                i = UpdateStartPath.Length;
                 //Тут - папки
                try
                {
                    // i is the length of the package path, so Substring(i) turns each full path
                    // into one relative to that folder, and the tree is rebuilt under the install
                    // folder.
                    foreach (string dirPath in Directory.GetDirectories(UpdateStartPath, "*",
                    SearchOption.AllDirectories))
                    {
                        string newDir = dirPath.Substring(i);
                        Directory.CreateDirectory(Path.Combine(UpdateOldPath, newDir));
                    }
                    //Тут  - файлы           
                    foreach (string newPath in Directory.GetFiles(UpdateStartPath, "*.*", SearchOption.AllDirectories))
                    {
                        relativePath = newPath.Substring(i);
                        string destinationPath = Path.Combine(UpdateOldPath, relativePath);

                        logEx(relativePath);

                        // Existing files are overwritten; a file locked by a running program
                        // throws IOException, which sets imp_err.
                        File.Copy(newPath, destinationPath, true);
                    }
                }
                catch (IOException ioEx)
                {
                    logEx(ioEx.Message);
                    imp_err = true;
                }

                Thread.Sleep(100);
                //каталог с обновлениями, файлы из которого были скопированы

                logEx(@"Delated dir 'Update'");

                di = new DirectoryInfo(UpdateStartPath);

                try
                {
                    // The package folder is removed even when copying failed.
                    di.Delete(true);
                }
                catch (IOException ioex1)
                {
                    logEx(ioex1.Message);
                }
            }

            // Copies the updater executable to a second name before the cleanup below deletes the
            // original.
            if(!imp_err)
            {
                //Копируем WinUpServer
                try
                {                       
                    File.Copy(System.Windows.Forms.Application.StartupPath + @"\newsiktsoftwareUpdater.exe", 
                        System.Windows.Forms.Application.StartupPath + @"\newsiktsoftwareUpdaterRes.exe", true);
                }
                catch (IOException ioex) {logEx("Cannot copy the updater: " + ioex.Message);}             
            }
        }

        // Runs whether or not the update succeeded.
        try
        {
            File.Delete(System.Windows.Forms.Application.StartupPath + @"\newsiktsoftwareUpdater.exe");

            DirectoryInfo di = new DirectoryInfo(System.Windows.Forms.Application.StartupPath + @"\Update\");
            if (di.Exists) di.Delete(true);

        }
        catch (IOException ioEx) { logEx(ioEx.Message); }

        // Starts the main application with the -update argument, then closes the form on the UI
        // thread, which ends Application.Run.
        Process.Start(new ProcessStartInfo { FileName = AppStartPath, Arguments = ParametersWinUpServer });
        Invoke(new Action(Close));                
    }

    private void Form_updater_Load(object sender, EventArgs e)
    {
        // backup.sys next to the executable holds the connection string; if it is missing, this
        // throws during Load.
        strURL = File.ReadAllText(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\backup.sys");

        // The string is completed only if it has neither the dbServerName marker nor a password;
        // otherwise it is used as it is.
        if (!strURL.Contains("dbServerName") && !strURL.Contains(@"Password="))
        {
            // Parses "key=value" pairs; because of the split on '=', a value that contains '='
            // keeps only the text before it.
            string[] values = strURL.Split(';');

            foreach (string p in values)
            {
                string[] pairs = p.Split('=');
                if (pairs.Length > 1)
                {
                    if (pairs[0].ToLower().Trim() == "server" || pairs[0].ToLower().Trim() == "data source")
                    {
                        // Matches the named LocalDB instance or any server containing "(localdb".
                        // DB_Server swaps the named instance for MSSQLLocalDB, while strURL keeps
                        // the original, which openSC handles if the connection fails.
                        if (pairs[1].Trim() == @"(LOCALDB)\YA))mJshR4tg6)}#mwVm=-(TJ[mI4J7))™JDzm6E┴\mmmm_AVAP" || pairs[1].Trim().Contains("(localdb"))
                        {
                            is_localDB = true;
                            DB_Server = pairs[1].Trim();
                            if (DB_Server == @"(LOCALDB)\YA))mJshR4tg6)}#mwVm=-(TJ[mI4J7))™JDzm6E┴\mmmm_AVAP")
                                DB_Server = @"(LOCALDB)\MSSQLLocalDB";
                        }
                    }
                }

                if (pairs.Length > 1)
                {
                    if (pairs[0].ToLower().Trim() == "user id" || pairs[0].ToLower().Trim() == "uid")
                    {
                        DB_Username = pairs[1].Trim();
                    }
                }
            }


            string StringEncrypt = string.Empty;

            // For other servers, the ciphertext is chosen by which password marker the string
            // contains; it is decrypted and appended.
            if (!is_localDB)
            {
                if (strURL.Contains(@"Password=DB_PASSWORD_PLACEHOLDER_1;"))
                    StringEncrypt = @"ENCRYPTED_PASSWORD_PLACEHOLDER_1";  
                if(strURL.Contains(@"Password=DB_PASSWORD_PLACEHOLDER_2;"))
                    StringEncrypt = @"ENCRYPTED_PASSWORD_PLACEHOLDER_2";
                
                
                // Appended directly, so strURL must already end with ';'.
                strURL = strURL + @"Password=" + Decrypt(StringEncrypt);
            }
            else
            {
                string attachDbFilename = string.Empty;

                // Builds the database file name from the user name by dropping codes 1040–1103 (А
                // through я). For "АБdb" the result is "db"; Ё and ё lie outside this range and
                // are kept.
                for (int j = 0; j < DB_Username.Length; j++)
                {
                    if (!((DB_Username[j] >= (char)1040 && DB_Username[j] <= (char)1071) || 
                        (DB_Username[j] >= (char)1072 && DB_Username[j] <= (char)1103)))
                    {
                        attachDbFilename += DB_Username[j].ToString();
                    }
                }

                StringEncrypt= @"ENCRYPTED_PASSWORD_PLACEHOLDER_1";

                // The LocalDB connection string is rebuilt from scratch from the parsed server and
                // user, the derived file name and the decrypted password.
                strURL = @"Data Source=" + DB_Server +
                @"; Connect Timeout=30; User ID=" + DB_Username +
                @"; AttachDbFilename=" + attachDbFilename +
                @"; Integrated Security=False; Persist Security Info=False;Password=" + Decrypt(StringEncrypt);
            }                
        }

        // Created but not opened; openSC opens it on first use in bgw_DoWork.
        CN = new SqlConnection(strURL);   

    }

    private void Form_updater_Shown(object sender, EventArgs e)
    {
        // Runs the update off the UI thread so the form can paint and the log can grow while the
        // work goes on.
        BackgroundWorker bgw = new BackgroundWorker();
        bgw.DoWork += new DoWorkEventHandler(bgw_DoWork);
        bgw.WorkerSupportsCancellation = true;
        bgw.RunWorkerAsync();

    }
}
