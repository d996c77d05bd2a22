using System.IO;
using System.IO.Compression;
using www.jalteria.com.webservices.MuvUpdate;

namespace WSBridgeNET
{
    /// <summary>
    /// The managed half of the bridge: it moves files to and from the MuvUpdate service and forwards
    /// Module1's calls to it. A failure is an exception, which Module1 shows.
    /// </summary>
    internal static class WSBridge
    {
        internal static bool PafStatus(string pafId, ref bool enabled, bool forceEnabled)
        {
            return new MuvUpdateService().PafStatus(pafId, forceEnabled, ref enabled);
        }

        /// <summary>
        /// Zips the file into zipPathName, one entry under its file name, and uploads the zip under
        /// zipPathName's file name.
        /// </summary>
        internal static void UploadData(string userName, string passWord, string pathName, string zipPathName)
        {
            File.Delete(zipPathName);
            using (ZipArchive zip = ZipFile.Open(zipPathName, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(pathName, Path.GetFileName(pathName));
            }
            new MuvUpdateService().UploadFile(userName, passWord, Path.GetFileName(zipPathName), File.ReadAllBytes(zipPathName));
        }

        /// <summary>
        /// Downloads the user's file named by zipPathName's file name into zipPathName and extracts
        /// it into extractPath, overwriting what is there.
        /// </summary>
        internal static void DownloadData(string userName, string passWord, string zipPathName, string extractPath)
        {
            File.WriteAllBytes(zipPathName, new MuvUpdateService().DownloadFile(userName, passWord, Path.GetFileName(zipPathName)));
            ZipFile.ExtractToDirectory(zipPathName, extractPath, true);
        }

        /// <summary>
        /// Starts a job on the user's uploaded file named by pathName's file name, and returns its id.
        /// </summary>
        internal static int ProcessData(string pathName, string licenseKey, string toolkitKey, string pafId, string userName, CustomerInfo custInfo, CustomerProcessingSettingsWeb settings)
        {
            return new MuvUpdateService().ProcessFile(Path.GetFileName(pathName), licenseKey, toolkitKey, pafId, userName, custInfo, settings);
        }

        internal static bool CancelNCOAJob(int jobId, string licenseKey, string userName)
        {
            return new MuvUpdateService().CancelJob(jobId, licenseKey, userName);
        }
    }
}
