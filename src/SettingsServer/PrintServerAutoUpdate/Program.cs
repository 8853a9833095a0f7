/*
 * Runs one update pass: after a random wait it asks UpdateManager whether a newer version exists,
 * and if so it waits again, downloads the file and starts it. NetDownload is called only after
 * isCheckUpdate returns true, because that call fills in the download URL.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

[assembly: log4net.Config.XmlConfigurator]

namespace PrintingUpdateService
{
    class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static void Main(string[] args)
        {
            log.Info("Flip Printing Server Auto Update method entry");
            UpdateManager updateManager = new UpdateManager();
            Random rnd = new Random();
            // Waits rnd.Next(100, 1000) * 10 ms, which is 1000 to 9990 ms in steps of 10.
            Task.Delay((rnd.Next(100, 1000) * 10)).Wait();
            if (updateManager.isCheckUpdate())
            {
                Task.Delay(10000).Wait();
                // Together with the fixed 10000 ms above, this waits 15000 to 29990 ms before the
                // download.
                Task.Delay((rnd.Next(500, 2000) * 10)).Wait();
                log.Info("Latest version exists on GSBN.. Downloading new version...");
                if (updateManager.NetDownload())
                {
                    log.Info("Download Completed");
                    try
                    {
                        log.Info("Executing update version of Printing Software : " + Constants.PATH + Constants.FILE_NAME);
                        // Runs only after NetDownload returned true. If the launch fails, the
                        // error is logged and Main still exits normally.
                        Process.Start(Constants.PATH + Constants.FILE_NAME);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Exception while executing update program is : " + ex);
                    }
                }
            }
            else
            {
               log.Info("Latest version of Flip Printing Software is already installed.");
            }
            log.Info("Flip Printing Server Auto Update method exit");
        }
    }
}
