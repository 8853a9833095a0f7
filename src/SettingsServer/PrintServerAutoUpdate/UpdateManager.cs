/*
 * Finds and downloads a newer updater through the native SeclmsWrapper library. Two registry
 * values under HKEY_USERS\.DEFAULT feed the check: one picks the gateway URL and the other gives
 * the installed version. isCheckUpdate initializes the native manager, probes the URL over HTTP,
 * asks for an update and stores the returned version and URL in fields. NetDownload then reads
 * that URL, so it depends on a successful isCheckUpdate call on the same instance. The file is
 * saved to the path fixed in the constructor.
 */
using com.sec.gsbn.lms.sdk.wrapper;
using log4net;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Reflection;

namespace PrintingUpdateService
{
    /// <summary>
    /// Wrapper Class exposing attributes and methods to manage GSBN Code
    /// </summary>
    public class UpdateManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Kept as a field so the catch block in NetDownload can dispose a client that failed part
        /// way through a download.
        /// </summary>
        private WebClient client = null;
        #region Variables
        /// <summary>
        /// isCheckUpdate overwrites this with the system-directory path before the file is loaded.
        /// </summary>
        private string ackFile = @"c:/temp/act.key";
        /// <summary>
        /// Readonly, so the constructor is the only place it is set.
        /// </summary>
        private readonly string downloadOuputPath = string.Empty;
        /// <summary>
        /// Both fields stay empty until isCheckUpdate gets LMS_ERR_SUCCESS from the native check.
        /// </summary>
        private string newVersion = string.Empty;
        private string downloadURL = string.Empty;
        #endregion

        #region Public Properties

        /// <summary>
        /// Version Property
        /// </summary>
        public string NewVersion
        {
            get
            {
                string versionString = newVersion;
                // Returns empty while no version has been found. Otherwise it adds a prefix, so a
                // found version "1.2" is returned as "AutoUpdater_1.2".
                if (!string.IsNullOrEmpty(newVersion))
                {
                    versionString = "AutoUpdater_" + newVersion;
                }
                return versionString;
            }
        }

        /// <summary>
        /// Download URL Property
        /// </summary>
        public string DownloadURL
        {
            get
            {
                return downloadURL;
            }
        }
        /// <summary>
        /// DownloadOuputPath Property
        /// </summary>
        public string DownloadOuputPath
        {
            get
            {
                return downloadOuputPath;
            }
        }
        #endregion

        /// <summary>
        /// Constructor to initialize the download output path
        /// </summary>
        public UpdateManager()
        {
            // PATH already ends with a backslash, so plain concatenation gives a full file path.
            downloadOuputPath = Constants.PATH + Constants.FILE_NAME;
        }

        /// <summary>
        /// To check if update is available
        /// </summary>
        public bool isCheckUpdate()
        {
            log.Info("isCheckUpdate method entry");
            // Stays false on every path except native success, and also when any exception reaches
            // the catch block.
            bool isChecked = false;

            try
            {
                // The three 256-byte buffers are passed by ref to the check call. On the success
                // path they are read as ANSI strings and released through secLms_free.
                IntPtr pVersion = Marshal.AllocCoTaskMem(256);
                IntPtr pUrl = Marshal.AllocCoTaskMem(256);
                IntPtr pSummary = Marshal.AllocCoTaskMem(256);

                int iRet = 0;
                // The URL is chosen from the registry before the native library is initialized,
                // because both the manager and the HTTP probe use it.
                string lmsURL = getUpdateModeURL();

                // The order is fixed: library init, manager init, URL set, then loading the
                // product file. Each iRet here is overwritten by the next call, so only the
                // checkUpdate result decides the outcome.
                SeclmsWrapper.secLms_init();
                secLms_Manager lmsMng = new secLms_Manager();

                iRet = SeclmsWrapper.secLms_Manager_init(ref lmsMng);
                iRet = SeclmsWrapper.secLms_Manager_setLmsUrl(ref lmsMng, lmsURL);
                // Builds a name from the system directory and PRODUCT_ID, for example
                // System32\010PH7.slm.
                ackFile = String.Format(CultureInfo.InvariantCulture, @"{0}\{1}.slm", Environment.SystemDirectory, Constants.PRODUCT_ID);
                iRet = SeclmsWrapper.secLms_Manager_loadFromFile(ref lmsMng, ackFile);
                WebRequest webRequest = WebRequest.Create(lmsURL);
                ((HttpWebRequest)webRequest).UserAgent = Constants.PRODUCT_ID;
                // WebRequest throws a WebException for HTTP error statuses. That lands in the
                // catch block, which logs it and returns false.
                HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                if (webResponse != null)
                {
                    // The native update check runs only on HTTP 200. Any other non-throwing status
                    // leaves isChecked false.
                    if (webResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string currentAutoUpdateVersion = getCurrentAutoUpdateVersion();
                        log.Info("currentAutoUpdateVersion is : " + currentAutoUpdateVersion);
                        // Passes the registry version, which is "9999" when the key or value is
                        // missing.
                        iRet = SeclmsWrapper.secLms_Manager_checkUpdate_noneActKey(ref lmsMng, Constants.PRODUCT_ID, Constants.EXTENSION, currentAutoUpdateVersion, ref pVersion, ref pUrl, ref pSummary);

                        // The native return code is an int, so the enum value is converted before
                        // comparing.
                        if (iRet == Convert.ToInt32(secLms_ErrorCode.LMS_ERR_SUCCESS, CultureInfo.InvariantCulture)) // update is available
                        {
                            // Copies both strings into managed fields before the native buffers
                            // are freed.
                            newVersion = Marshal.PtrToStringAnsi(pVersion);
                            downloadURL = Marshal.PtrToStringAnsi(pUrl);
                            SeclmsWrapper.secLms_free(pVersion);
                            SeclmsWrapper.secLms_free(pUrl);
                            SeclmsWrapper.secLms_free(pSummary);
                            isChecked = true;
                        }
                        else
                        {
                            // LMS_ERR_NOT_EXIST means no newer version is offered, so the method
                            // returns false without treating it as an error.
                            if (iRet == Convert.ToInt32(secLms_ErrorCode.LMS_ERR_NOT_EXIST, CultureInfo.InvariantCulture))//  Update version doesn't exist on the GSBN
                            {
                                log.Info("Update version doesn't exist on the GSBN");
                            }
                            else // some other error
                            {
                                // For any other code, the native error stack is dumped and freed
                                // without being logged.
                                SeclmsWrapper.secLms_free(SeclmsWrapper.secLms_ErrorStack_dump());
                            }
                            isChecked = false;
                        }
                    }
                    webResponse.Close();
                }
                // Cleans up the manager and then the library, the reverse of the init order. An
                // exception earlier in the method skips both calls.
                SeclmsWrapper.secLms_Manager_clean(ref lmsMng);
                SeclmsWrapper.secLms_clean();
            }
            catch (Exception error)
            {
                log.Error("Exception occured while downloading updated version from GSBN : " + error);
            }
            return isChecked;
        }

        /// <summary>
        /// To Download file using http; false when the download failed
        /// </summary>
        public bool NetDownload()
        {
            try
            {
                // DownloadFile is synchronous, so the method returns only after the file is
                // written or an exception is thrown.
                client = new WebClient();
                if (client != null)
                {
                    log.Info("DownloadURL : "+ DownloadURL + " DownloadOuputPath : " + DownloadOuputPath);
                    client.DownloadFile(DownloadURL, DownloadOuputPath);
                    client.Dispose();
                    client = null;
                }
            }
            catch (Exception error)
            {
                log.Error("Exception occured while downloading updated version : " + error);
                // Disposal errors are swallowed so that a failed download always reports false
                // instead of throwing.
                try
                {
                    if (client != null)
                    {
                        client.CancelAsync();
                        client.Dispose();
                        client = null;
                    }
                }
                catch (Exception)
                {
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// To get the current auto update version stored in registry. If the key doesn't exist then return 9999.
        /// </summary>
        public string getCurrentAutoUpdateVersion()
        {
            log.Info("getCurrentAutoUpdateVersion method entry");
            // Returned unchanged when the key or the value is missing. A value that is not a
            // string makes the "as" cast yield null, and that null is returned.
            string currentVersion = "9999";
            string subKeyPath = @".DEFAULT\Software\Quavilor\" + "Quavilor Flip Printing Software";
            try
            {
                // Registry.Users is HKEY_USERS, so this reads the default-user hive rather than
                // the current user's. A missing key returns null rather than throwing.
                using (RegistryKey key = Registry.Users.OpenSubKey(subKeyPath))
                {
                    Console.WriteLine("Key is : " + key);
                    if (key != null)
                    {
                        Object o = key.GetValue("AutoUpdateVersion");
                        if (o != null)
                        {
                            currentVersion = o as string;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                log.Error("Error occured while reading registry key : " + error);
            }
            Console.WriteLine("getVersionFromRegistry method exit with currentVersion : " + currentVersion);
            return currentVersion;
        }

        /// <summary>
        /// To get the LMS URL based on Update mode
        /// </summary>
        public string getUpdateModeURL()
        {
            log.Info("getUpdateModeURL method entry");
            // Both branches below replace this initial value.
            string lmsURL = "https://v3.lms-gateway.example/lms/ag/SVCGW";
            // The default is "1", so a missing key or value selects the first gateway address.
            string updateMode = "1";
            string subKeyPath = @".DEFAULT\Software\Quavilor\" + "Quavilor Flip Printing Software";
            try
            {
                using (RegistryKey key = Registry.Users.OpenSubKey(subKeyPath))
                {
                    Console.WriteLine("Key is : " + key);
                    if (key != null)
                    {
                        Object o = key.GetValue("UpdateMode");
                        if (o != null)
                        {
                            // A value that is not a string becomes null, and null then falls
                            // through to the test address below.
                            updateMode = o as string;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                log.Error("Error occured while reading registry key : " + error);
            }
            
            // Only the exact string "1" selects the first address. Any other value, such as "0",
            // "2" or null, selects the test gateway.
            if (updateMode == "1")
            {
                lmsURL = "https://v3.lms-gateway.example/lms/ag/SVCGW";
            }
            else
            {
                lmsURL = "https://test.lms-gateway.example/lms/ag/SVCGW";
            }
            Console.WriteLine("getUpdateModeURL method exit with updateMode : " + updateMode + " and URL : " + lmsURL);
            return lmsURL;
        }
    }
}
