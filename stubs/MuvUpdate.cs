// Stand-in for the MuvUpdate web service, its client and its server together, since the service
// can't be had. It keeps the server's uploads, jobs and PAF records in a store folder, set by
// MUVUPDATE_STORE (else MuvUpdate in the temp directory), so that a later run sees them. The NCOA
// matching itself is the real server's and is not rebuilt: a job's result stays its upload. The
// sign-in and the keys are the real server's too, and are taken as given.
using System;
using System.IO;
using System.Text.Json;

namespace www.jalteria.com.webservices.MuvUpdate
{
    internal class CustomerInfo
    {
        public string ListProcessorName { get; set; }
        public string ListProcessorStreet { get; set; }
        public string ListProcessorLastLine { get; set; }
        public string ListProcessorPhone { get; set; }
        public string MailerName { get; set; }
        public string MailerStreet { get; set; }
        public string MailerLastLine { get; set; }
        public string MailerPhone { get; set; }
    }

    internal class NcoaLookupSettings
    {
        public bool AccumailBeforeNcoa { get; set; }
        public bool ReturnAllRecords { get; set; }
        public bool StdStreets { get; set; }
        public bool UseMixedCase { get; set; }
        public bool UseAlias { get; set; }
        public bool CombineSuite { get; set; }
        public bool EnableDpv { get; set; }
        public bool EnableRdi { get; set; }
        public bool ReturnCodeOnlyProcessing { get; set; }
    }

    internal class CustomerProcessingSettingsWeb : NcoaLookupSettings
    {
        public bool EnableNcoa { get; set; }
        public bool EnableAccumail { get; set; }
    }

    // A job as the server keeps it.
    internal class NcoaJob
    {
        public string UserName { get; set; }
        public string FileName { get; set; }
        public CustomerProcessingSettingsWeb Settings { get; set; }
        public string Status { get; set; }
    }

    // A PAF as the server keeps it.
    internal class PafRecord
    {
        public CustomerInfo Customer { get; set; }
        public bool Enabled { get; set; }
    }

    internal class MuvUpdateService
    {
        // Job ids are counted from the store, so two jobs must not be added at once.
        private static readonly object jobLock = new object();

        internal void UploadFile(string userName, string passWord, string fileName, byte[] data)
        {
            File.WriteAllBytes(Path.Combine(Folder(Path.Combine("files", userName)), fileName), data);
        }

        internal byte[] DownloadFile(string userName, string passWord, string fileName)
        {
            return File.ReadAllBytes(UploadedFile(userName, fileName));
        }

        internal int ProcessFile(string fileName, string licenseKey, string toolkitKey, string pafId, string userName, CustomerInfo custInfo, CustomerProcessingSettingsWeb settings)
        {
            UploadedFile(userName, fileName);
            lock (jobLock)
            {
                string jobs = Folder("jobs");
                int jobId = Directory.GetFiles(jobs).Length + 1;
                Save(Path.Combine(jobs, jobId + ".json"), new NcoaJob { UserName = userName, FileName = fileName, Settings = settings, Status = "submitted" });
                string paf = Path.Combine(Folder("pafs"), pafId + ".json");
                if (!File.Exists(paf))
                {
                    Save(paf, new PafRecord { Customer = custInfo });
                }
                return jobId;
            }
        }

        internal bool CancelJob(int jobId, string licenseKey, string userName)
        {
            string path = Path.Combine(Folder("jobs"), jobId + ".json");
            if (!File.Exists(path))
            {
                return false;
            }
            NcoaJob job = JsonSerializer.Deserialize<NcoaJob>(File.ReadAllText(path));
            if (job.UserName != userName || job.Status != "submitted")
            {
                return false;
            }
            job.Status = "cancelled";
            Save(path, job);
            return true;
        }

        internal bool PafStatus(string pafId, bool forceEnabled, ref bool enabled)
        {
            string path = Path.Combine(Folder("pafs"), pafId + ".json");
            if (!File.Exists(path))
            {
                return false;
            }
            PafRecord paf = JsonSerializer.Deserialize<PafRecord>(File.ReadAllText(path));
            if (forceEnabled)
            {
                paf.Enabled = true;
                Save(path, paf);
            }
            enabled = paf.Enabled;
            return true;
        }

        private static string Folder(string name)
        {
            string store = Environment.GetEnvironmentVariable("MUVUPDATE_STORE") ?? Path.Combine(Path.GetTempPath(), "MuvUpdate");
            return Directory.CreateDirectory(Path.Combine(store, name)).FullName;
        }

        private static string UploadedFile(string userName, string fileName)
        {
            string path = Path.Combine(Folder(Path.Combine("files", userName)), fileName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(userName + " has uploaded no file " + fileName + ".");
            }
            return path;
        }

        private static void Save(string path, object record)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(record));
        }
    }
}
