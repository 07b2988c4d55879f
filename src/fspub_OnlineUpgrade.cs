/*
 * Checks a remote database for a newer release of the running application and, if one exists,
 * downloads an upgrade package in the background, then closes the main window so the package can
 * run. startOnlineUpgrade hands downloadUpdatePatch to a thread-pool delegate. That method fetches
 * and decrypts the connection string on first use, compares major.minor versions, asks the user
 * which path to take when the framework must change, and returns a status word. ACStartUpgrade
 * acts on that word: it flags the caller through the shared _runUpdate array, switches the working
 * directory, and closes the form on the UI thread. Every query helper returns the literal string
 * "null" when no row matches.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Remoting.Messaging;

namespace onlineUpgrade
{
    public class fspub_OnlineUpgrade
    {
        private string _prodID;
        private string _prodFullName;
        private string _lang;
        /// <summary>
        /// When true, the informational boxes (start, no update, no connection, failure) are
        /// suppressed; the upgrade prompts and the download-finished box still appear.
        /// </summary>
        private bool _silentUpgrade;
        private Form _mainForm;
        /// <summary>
        /// An empty string means "not loaded yet"; each query method calls setConnectionStr on
        /// first use, so the remote download happens only once per instance.
        /// </summary>
        private string _connectionStr ="";
        /// <summary>
        /// Array owned by the caller; only element 0 is written, set to "true" after a patch has
        /// downloaded, so the caller can see the result after the form closes.
        /// </summary>
        string[] _runUpdate;

        /// <summary>
        /// The message fields below hold the UI text for the chosen language; the pairs ending in
        /// Str1/Str2 are joined with a framework version in between.
        /// </summary>
        private string _mbxStartUpgradeCheck;
        private string _mbxNeedUpdate;
        private string _mbxSingleVerUpgradeStr1;
        private string _mbxSingleVerUpgradeStr2;
        private string _mbxMultiVerUpgradeStr1;
        private string _mbxMultiVerUpgradeStr2;
        private string _mbxNoUpdate;
        private string _mbxUpdateNoInternet;
        private string _mbxUpdateFailed;
        private string _mbxDownloadUpdatePatchFinished;
        public fspub_OnlineUpgrade(string prodID, string prodFullName, string lang, bool silentUpgrade, Form mainForm, string[] runUpdate)
        {
            _lang = lang;
            _prodID = prodID;
            _prodFullName = prodFullName;
            _silentUpgrade = silentUpgrade;
            _mainForm = mainForm;
            _runUpdate = runUpdate;

            // Only "CHS" and "EN" are accepted. The same value is also used as the lang filter
            // when looking up patch addresses, so it must match the database values.
            if (lang == "CHS")
            {
                _mbxStartUpgradeCheck = "开始连接在线更新服务器，您可以继续使用其它功能。";
                _mbxNeedUpdate = prodFullName + "已经有新版本，点击确定开始下载升级包。在这段时间您可以继续使用本软件。";
                _mbxSingleVerUpgradeStr1 = prodFullName + "已经有新版本，升级到新版本需要微软.NET框架";
                _mbxSingleVerUpgradeStr2 = "支持。如果您已经安装了该框架，请点击“确定”继续升级；如果没有或不确定，请先点击“取消”，访问http://www.updates.example/chs/framework.aspx下载安装该框架后继续升级。";
                _mbxMultiVerUpgradeStr1 = prodFullName + "已经有多个新版本，注意最新版本需要微软.NET框架";
                _mbxMultiVerUpgradeStr2 = "支持。如果您如果您已经安装了该框架，请点击“确定”升级到最新版本；如果没有或不确定，请先点击“取消”升级到次新版本。您也可以访问http://www.updates.example/chs/framework.aspx下载安装该框架后继续升级。";
                _mbxNoUpdate = "您使用的软件是最新版本，无需升级。";
                _mbxUpdateNoInternet = "在线更新失败，无法连接到更新服务器，请稍后再试。";
                _mbxUpdateFailed = "请联系我们手动升级或访问http://www.updates.example下载最新安装包。";
                _mbxDownloadUpdatePatchFinished = "完成下载，点击确定运行升级包。注意：升级过程中将自动关闭本软件。";

            }
            else if (lang == "EN")
            {
                _mbxStartUpgradeCheck = "Start connecting to the online upgrade server.You may continue using the software until we inform you.";
                _mbxNeedUpdate = "New version of "+prodFullName+" available,click OK to start downloading new patch.The upgrading process will automatically start later.";
                _mbxSingleVerUpgradeStr1 = "New version of " + prodFullName + " available.Running new version requires Microsoft .Net framework ";
                _mbxSingleVerUpgradeStr2 = " .If you have already installed it,click OK to continue.Otherwise click NO and refer to http://www.updates.example/frameworkEn.aspx to download the framework first.";
                _mbxMultiVerUpgradeStr1 = "New version of " + prodFullName + " available.Running the latest version requires Microsoft .Net framework ";
                _mbxMultiVerUpgradeStr2 = " .If you have already installed it,click OK to upgrade to the latest version.Otherwise click NO to choose the later one.You may also visit http://www.updates.example/frameworkEn.aspx to download the framework first.";
                _mbxNoUpdate = "You are using the latest version.";
                _mbxUpdateNoInternet = "Sorry,failed to upgrade without active Internet connection.Please try again later.";
                _mbxUpdateFailed = "Please contact us to start manual upgrading or you may visit http://www.updates.example to download the upgrade patch.";
                _mbxDownloadUpdatePatchFinished = "Download upgrade patch completed.Click OK to quit the software and start upgrading.";
            }
            else
                throw new Exception("在线升级模块初始化出错：不支持的语言");
        }
        /// <summary>
        /// Returns at once; the version check and download run on a thread-pool thread, and
        /// ACStartUpgrade is called when they finish.
        /// </summary>
        public void startOnlineUpgrade()
        {
            if(!_silentUpgrade)
                MessageBox.Show(_mbxStartUpgradeCheck);
            DeleDownUpgrade dd = downloadUpdatePatch;


            // The state argument is null because ACStartUpgrade gets the delegate back from the
            // AsyncResult instead.
            dd.BeginInvoke(new AsyncCallback(ACStartUpgrade), null);

        }
        /// <summary>
        /// Its signature matches downloadUpdatePatch so that method can run through
        /// BeginInvoke/EndInvoke.
        /// </summary>
        private delegate string DeleDownUpgrade();


        #region 辅助函数
        //产品版本形式为1.2.3.45,返回前两段组成的版本，如1.2
        private Version getVersion(string version)
        {
            string majorMinor;
            int index = version.IndexOf('.');
            if (index!=-1)
            {
                majorMinor = version.Substring(0, index + 1);
                version = version.Substring(index + 1, version.Length - index - 1);
                index = version.IndexOf('.');
                if (index != -1)
                {
                    version = version.Substring(0, index);
                    majorMinor+=version;
                }
                else
                {
                    majorMinor +=version;
                }

            }
            else
            {
                // A version with no dot is taken whole, and ".0" is added below so Version can
                // parse it, e.g. "3" becomes 3.0.
                majorMinor = version;
            }
            return new Version(majorMinor.IndexOf('.') < 0 ? majorMinor + ".0" : majorMinor);
        }

        //返回产品去除后两位的字符版本，如1.0.45 变为1.0
        private string getStrVersion(string version)
        {
            // Versions with fewer than three segments come back unchanged, e.g. "1.2" stays "1.2".
            if(version.IndexOf('.')<0)
                return version;
            string str = version.Substring(version.IndexOf('.')+1);
            if (str.IndexOf('.') < 0)
                return version;
            // str keeps only what follows the second dot. Cutting that part plus one dot off the
            // end leaves major.minor. For "1.0.45", str is "45", and Substring(0, 6-2-1) gives
            // "1.0".
            str = str.Substring(str.IndexOf('.') + 1);
            return version.Substring(0, version.Length - str.Length - 1);

        }

        //返回符合特定语言、框架版本、当前版本最新升级包的网络地址
        private string returnAddress(string frameWorkVersion)
        {
            // Looks for a patch built for the running major.minor version on the given framework
            // and language; the result is a relative file name that is later appended to the patch
            // URL.
            if (_connectionStr == "")
                setConnectionStr();
            string currVersion = getStrVersion(Application.ProductVersion);
            //访问数据库
            SqlConnection conn = new SqlConnection(_connectionStr);
            string cmmd = "Select [address] from [freeman_updatePatch] where [productName]=@prodID and oldVersion=@oldVersion and frameworkVersion=@frameworkVersion and lang=@lang";
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = cmmd;
            cmd.Connection = conn;
            cmd.Parameters.AddWithValue("@prodID", _prodID ?? "");
            cmd.Parameters.AddWithValue("@oldVersion", currVersion ?? "");
            cmd.Parameters.AddWithValue("@frameworkVersion", frameWorkVersion ?? "");
            cmd.Parameters.AddWithValue("@lang", _lang ?? "");

            SqlDataAdapter sda = new SqlDataAdapter();
            sda.SelectCommand = cmd;
            DataSet ds = new DataSet();

            sda.Fill(ds, "update");
            if (ds.Tables.Count == 0)
                return "null";
            DataTable dt = ds.Tables["update"];
            if (dt.Rows.Count == 0)
                return "null";
            // Only the first matching row is used, and its address column is returned as text.
            return dt.Rows[0][0].ToString();
        }

        /// <summary>
        /// Same lookup as returnAddress, but it matches rows whose oldVersion is '0.0'. Callers use
        /// this as the fallback when no patch exists for the current version.
        /// </summary>
        private string returnCompleteAddress(string frameWorkVersion)
        {
            if (_connectionStr == "")
                setConnectionStr();
            SqlConnection conn = new SqlConnection(_connectionStr);
            string cmmd = "Select [address] from [freeman_updatePatch] where [productName]=@prodID and oldVersion='0.0' and frameworkVersion=@frameworkVersion and lang=@lang";
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = cmmd;
            cmd.Connection = conn;
            cmd.Parameters.AddWithValue("@prodID", _prodID ?? "");
            cmd.Parameters.AddWithValue("@frameworkVersion", frameWorkVersion ?? "");
            cmd.Parameters.AddWithValue("@lang", _lang ?? "");

            SqlDataAdapter sda = new SqlDataAdapter();
            sda.SelectCommand = cmd;
            DataSet ds = new DataSet();

            sda.Fill(ds, "update");
            if (ds.Tables.Count == 0)
                return "null";
            DataTable dt = ds.Tables["update"];
            if (dt.Rows.Count == 0)
                return "null";
            return dt.Rows[0][0].ToString();
        }
        //返回当前产品版本对应框架版本号
        private string getCurrFramework(string currProdVersion)
        {
            if (_connectionStr == "")
                setConnectionStr();
            SqlConnection conn = new SqlConnection(_connectionStr);
            string cmmd = "Select [frameworkVersion] from [freeman_prodFrameVersion] where [prodName]=@prodID and prodVersion=@prodVersion";
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = cmmd;
            cmd.Connection = conn;
            cmd.Parameters.AddWithValue("@prodID", _prodID ?? "");
            cmd.Parameters.AddWithValue("@prodVersion", currProdVersion ?? "");

            SqlDataAdapter sda = new SqlDataAdapter();
            sda.SelectCommand = cmd;
            DataSet ds = new DataSet();

            sda.Fill(ds, "update");
            if (ds.Tables.Count == 0)
                return "null";
            DataTable dt = ds.Tables["update"];
            if (dt.Rows.Count == 0)
                return "null";
            return dt.Rows[0][0].ToString();
        }
        //返回对应框架版本最新产品版本号
        private string getLatestProdVersion(string frameworkVersion)
        {
            // Finds the newest product version that runs on the given framework. Sorting in SQL is
            // textual, so the loop below re-compares with getVersion.
            if (_connectionStr == "")
                setConnectionStr();
            SqlConnection conn = new SqlConnection(_connectionStr);
            string cmmd = "Select [prodVersion] from [freeman_prodFrameVersion] where [prodName]=@prodID and frameworkVersion=@frameworkVersion order by prodVersion desc";
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = cmmd;
            cmd.Connection = conn;
            cmd.Parameters.AddWithValue("@prodID", _prodID ?? "");
            cmd.Parameters.AddWithValue("@frameworkVersion", frameworkVersion ?? "");

            SqlDataAdapter sda = new SqlDataAdapter();
            sda.SelectCommand = cmd;
            DataSet ds = new DataSet();

            sda.Fill(ds, "update");
            if (ds.Tables.Count == 0)
                return "null";
            DataTable dt = ds.Tables["update"];
            if (dt.Rows.Count == 0)
                return "null";
            string latestVersion = dt.Rows[0][0].ToString();
            // With rows "1.9" and "1.10", the textual descending order puts "1.9" first, but
            // Version 1.10 > 1.9, so "1.10" wins. The raw row text is returned, not a trimmed
            // form.
            foreach (DataRow row in dt.Rows)
                if (getVersion(row[0].ToString()) > getVersion(latestVersion))
                    latestVersion = row[0].ToString();
            return latestVersion;
        }
        /// <summary>
        /// Returns one of "succ", "fail", "abort", "latest" or "noConnect"; ACStartUpgrade acts
        /// only on "succ" and "fail".
        /// </summary>
        private string downloadUpdatePatch()
        {
            try
            {
                if (_connectionStr == "")
                    setConnectionStr();
                SqlConnection conn = new SqlConnection(_connectionStr);
                string cmmd = "Select * from [freeman_prodList] where [prodName]=@prodID";
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = cmmd;
                cmd.Connection = conn;
                cmd.Parameters.AddWithValue("@prodID", _prodID ?? "");

                SqlDataAdapter sda = new SqlDataAdapter();
                sda.SelectCommand = cmd;
                DataSet ds = new DataSet();

                // The first row's version column is taken as the newest released version of this
                // product.
                sda.Fill(ds, "prod");

                DataTable dt = ds.Tables["prod"];
                if (dt.Rows.Count == 0)//该产品在数据库中没有记录
                    return "fail";

                string currVersion = Application.ProductVersion;
                Version currVersionNumber = getVersion(currVersion);
                Version dbVersionNumber = getVersion(dt.Rows[0]["version"].ToString());

                // Both sides are cut to major.minor, so a build or revision change alone never
                // triggers an upgrade.
                if (dbVersionNumber > currVersionNumber)
                {
                    string currFramework = getCurrFramework(getStrVersion(currVersion));

                    if (currFramework == "null")//该产品在数据库中没有版本记录
                        return "fail";
                    // If this equals the newest release, the current framework can run it. If it
                    // equals the running version, nothing newer runs on this framework. Any other
                    // value is an intermediate release.
                    string latestAvailableProdVersion = getLatestProdVersion(currFramework);
                    if (latestAvailableProdVersion == "null")//该产品在数据库中没有版本记录
                        return "fail";

                    if (latestAvailableProdVersion == getStrVersion(dt.Rows[0]["version"].ToString()))//直接升级
                    {
                        // Shown even in silent mode, because this branch does not check
                        // _silentUpgrade.
                        MessageBox.Show(_mbxNeedUpdate);
                        // A patch for the current version is preferred; if there is none, the
                        // address of the oldVersion '0.0' package is used.
                        string addressStr = returnAddress(currFramework);
                        if (addressStr == "null")
                            addressStr = returnCompleteAddress(currFramework);
                        if (addressStr != "null")
                        {
                            string addr = "http://www.updates.example/updatePatch/" + addressStr;
                            // The relative path resolves against the process's current directory;
                            // ACStartUpgrade later switches to this same folder.
                            string addrLocal = "../../update patch/updatePatch.exe";
                            WebClient client = new WebClient();
                            client.DownloadFile(addr, addrLocal);
                            return "succ";
                        }
                        else
                            return "fail";
                        
                    }
                    else if (latestAvailableProdVersion == getStrVersion(currVersion))//需要升级框架
                    {
                        //选择是否升级
                        MessageBoxButtons btns = MessageBoxButtons.YesNo;
                        // The newest release needs a different framework. Its framework version is
                        // put into the prompt so the user can check whether it is installed.
                        string frameVersion = getCurrFramework(getStrVersion(dt.Rows[0]["version"].ToString()));
                        if (MessageBox.Show(_mbxSingleVerUpgradeStr1 + frameVersion + _mbxSingleVerUpgradeStr2, "", btns) == DialogResult.Yes)
                        {
                            // The lookup uses the new framework with the current version, so the
                            // package found targets that framework.
                            string addressStr = returnAddress(frameVersion);
                            if (addressStr == "null")
                                addressStr = returnCompleteAddress(frameVersion);
                            if (addressStr != "null")
                            {
                                string addr = "http://www.updates.example/updatePatch/" + addressStr;
                                string addrLocal = "../../update patch/updatePatch.exe";
                                WebClient client = new WebClient();
                                client.DownloadFile(addr, addrLocal);
                                return "succ";
                            }
                            else
                                return "fail";
                        }
                        else
                            return "abort";

                        
                    }
                    else//升级框架&产品
                    {
                        //选择是否升级
                        MessageBoxButtons btns = MessageBoxButtons.YesNo;
                        // An intermediate release exists. Yes fetches the newest release on its
                        // new framework; No falls back to the newest release on the current
                        // framework.
                        string latestFrameVersion = getCurrFramework(getStrVersion(dt.Rows[0]["version"].ToString()));
                        if (MessageBox.Show(_mbxMultiVerUpgradeStr1 + latestFrameVersion + _mbxMultiVerUpgradeStr2, "", btns) == DialogResult.Yes)
                        {
                            string addressStr = returnAddress(latestFrameVersion);
                            if (addressStr == "null")
                                addressStr = returnCompleteAddress(latestFrameVersion);
                            if (addressStr != "null")
                            {
                                string addr = "http://www.updates.example/updatePatch/" + addressStr;
                                string addrLocal = "../../update patch/updatePatch.exe";
                                WebClient client = new WebClient();
                                client.DownloadFile(addr, addrLocal);
                                return "succ";
                            }
                            else
                                return "fail";

                        }
                        else
                        {
                            // Looking up by currFramework yields the intermediate release that
                            // latestAvailableProdVersion pointed to.
                            string addressStr = returnAddress(currFramework);
                            if (addressStr == "null")
                                addressStr = returnCompleteAddress(currFramework);
                            if (addressStr != "null")
                            {
                                string addr = "http://www.updates.example/updatePatch/" + addressStr;
                                string addrLocal = "../../update patch/updatePatch.exe";
                                WebClient client = new WebClient();
                                client.DownloadFile(addr, addrLocal);
                                return "succ";
                            }
                            else
                                return "fail";
                        }
                    }
                }
                else
                {
                    // Also reached when the running major.minor is newer than the database entry,
                    // since only the greater-than case upgrades.
                    if(!_silentUpgrade)
                        MessageBox.Show(_mbxNoUpdate);
                    return "latest";
                }

            }
            catch
            {
                // Any exception ends here as "noConnect", including SQL errors, a failed
                // connection-string download and a failed patch download.
                if(!_silentUpgrade)
                    MessageBox.Show(_mbxUpdateNoInternet);
                return "noConnect";
            }
        }
        #endregion

        /// <summary>
        /// Runs on the thread-pool thread that ran downloadUpdatePatch, not on the UI thread.
        /// </summary>
        private void ACStartUpgrade(IAsyncResult result)
        {
            AsyncResult ar = (AsyncResult)result;
            DeleDownUpgrade dd = (DeleDownUpgrade)ar.AsyncDelegate;
            // EndInvoke returns the status word; downloadUpdatePatch catches its own exceptions,
            // so no error surfaces here.
            string str = dd.EndInvoke(result);

            if (str == "succ")//下载完成
            {
                MessageBox.Show(_mbxDownloadUpdatePatchFinished);
                // Must be set before the form closes, so the flag is in place when the caller
                // reacts to the close.
                _runUpdate[0] = "true";
                //切换到升级包目录
                Directory.SetCurrentDirectory("../../update patch/");
                // Form.Invoke runs Close on the thread that owns the form, since this callback is
                // on another thread.
                _mainForm.Invoke(new MethodInvoker(_mainForm.Close));
            }
            else if (str == "fail")
            {
                if(!_silentUpgrade)
                    MessageBox.Show(_mbxUpdateFailed);
            }
                
        }

        /// <summary>
        /// Downloads a small XML file into the current directory and reads the first cell of its
        /// first table as the encrypted connection string. The file is then deleted. Failures
        /// propagate to the caller's catch.
        /// </summary>
        private void setConnectionStr()
        {
            WebClient client = new WebClient();
            client.DownloadFile("http://www.updates.example/updatePatch/versionConn.xml", "versionConn.xml");
            DataSet ds = new DataSet();
            ds.ReadXml("versionConn.xml");
            string str = ds.Tables[0].Rows[0][0].ToString();
            ds.Dispose();
            File.Delete("versionConn.xml");
            _connectionStr = decryptPwd(str);
        }

        /// <summary>
        /// Base64-decodes the input, runs it through a DES decryptor with the fixed key and IV, and
        /// reads the plaintext with StreamReader's default encoding.
        /// </summary>
        private string decryptPwd(string encryptedCode)
        {
            byte[] key = ASCIIEncoding.ASCII.GetBytes("CHANGEME");
            byte[] iv = ASCIIEncoding.ASCII.GetBytes("CHANGEME");
            byte[] encryptedBytes = Convert.FromBase64String(encryptedCode);
            DESCryptoServiceProvider desProvider = new DESCryptoServiceProvider();
            MemoryStream msDecrypt = new MemoryStream(encryptedBytes);
            CryptoStream csDecrypt = new CryptoStream(msDecrypt, desProvider.CreateDecryptor(key, iv), CryptoStreamMode.Read);
            StreamReader readerDecrypt = new StreamReader(csDecrypt);

            return readerDecrypt.ReadToEnd();
        }



    }


}
