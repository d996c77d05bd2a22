/*
 * Drives Module1's five calls the way native code would, each test against an empty service store
 * of its own. xUnit builds a new instance per test, so the constructor points MUVUPDATE_STORE at a
 * fresh temp folder before any call. Helpers upload list.csv as list.zip, run a job for PAF1 and
 * read the stub's JSON records back to check what reached the service.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using www.jalteria.com.webservices.MuvUpdate;
using Xunit;

// Module1's five calls as native code makes them, on a store of the service's own in a temp folder.
public unsafe class BridgeTests
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    private readonly sbyte* user = Ansi("jane");

    private readonly sbyte* password = Ansi("secret");

    private readonly sbyte* licenseKey = Ansi("licence");

    public BridgeTests()
    {
        // The stub reads this variable on every call, so setting it here redirects all later store
        // access.
        Environment.SetEnvironmentVariable("MUVUPDATE_STORE", Path.Combine(folder, "store"));
    }

    private static sbyte* Ansi(string text)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(text);
    }

    private string InFolder(string name)
    {
        return Path.Combine(folder, name);
    }

    private int Upload()
    {
        File.WriteAllText(InFolder("list.csv"), "Jane Doe,1 Elm St");
        // The zip lands at list.zip in the test folder and is stored under jane's files as
        // list.zip, the name that Process then refers to.
        return Module1.UploadData(null, user, password, Ansi(InFolder("list.csv")), Ansi(InFolder("list.zip")));
    }

    private int Process(NCOACustomer* customer, NCOALkupSettings* settings)
    {
        return Module1.ProcessData(Ansi(InFolder("list.zip")), licenseKey, Ansi("toolkit"), Ansi("PAF1"), user, customer, settings);
    }

    private int Process()
    {
        // Default records: all eight fields empty and every flag 0.
        NCOACustomer customer = default;
        NCOALkupSettings settings = default;
        return Process(&customer, &settings);
    }

    private static void Put(sbyte* field, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text + "\0");
        Marshal.Copy(bytes, 0, (IntPtr)field, bytes.Length);
    }

    private T Stored<T>(string name)
    {
        return JsonSerializer.Deserialize<T>(File.ReadAllText(InFolder("store/" + name)));
    }

    [Fact]
    public void UploadThenDownloadGivesTheFileBack()
    {
        // Before any upload the service has no list.zip for jane, so the call is expected to give
        // 0.
        Assert.Equal(0, Module1.DownloadData(null, user, password, null, Ansi(InFolder("out/list.zip")), Ansi(InFolder("out"))));
        Assert.Equal(1, Upload());
        // The download writes the zip into out, so the folder must exist first.
        Directory.CreateDirectory(InFolder("out"));
        Assert.Equal(1, Module1.DownloadData(null, user, password, null, Ansi(InFolder("out/list.zip")), Ansi(InFolder("out"))));
        Assert.Equal("Jane Doe,1 Elm St", File.ReadAllText(InFolder("out/list.csv")));
    }

    [Fact]
    public void ProcessKeepsTheCustomerAndOnlyFlagsOfOne()
    {
        // With no upload the job is refused and no job file is written, so the job below counts
        // one stored job and gets id 1.
        Assert.Equal(0, Process());
        Upload();
        NCOACustomer customer = default;
        Put(customer.ListProcessorName, "Northwind");
        Put(customer.ListProcessorStreet, "100 Main St");
        Put(customer.ListProcessorLastLine, "Springfield IL 62701");
        Put(customer.ListProcessorPhone, "217-555-0100");
        Put(customer.MailerName, "Contoso");
        Put(customer.MailerStreet, "200 Oak Ave");
        Put(customer.MailerLastLine, "Madison WI 53703");
        Put(customer.MailerPhone, "608-555-0199");
        // Values 2 and -1 check that only exactly 1 turns a flag on.
        NCOALkupSettings settings = new NCOALkupSettings { AccumailBeforeNcoa = 1, ReturnAllRecords = 2, StdStreets = -1, EnableDpv = 1, ReturnCodeOnlyProcessing = 1, EnableNcoa = 1, EnableAccumail = 2 };

        Assert.Equal(1, Process(&customer, &settings));

        NcoaJob job = Stored<NcoaJob>("jobs/1.json");
        Assert.Equal(("jane", "list.zip", "submitted"), (job.UserName, job.FileName, job.Status));
        CustomerProcessingSettingsWeb flags = job.Settings;
        // The expected order follows the fields of NCOALkupSettings, so ReturnAllRecords,
        // StdStreets and EnableAccumail come out false.
        Assert.Equal(new[] { true, false, false, false, false, false, true, false, true, true, false }, new[] { flags.AccumailBeforeNcoa, flags.ReturnAllRecords, flags.StdStreets, flags.UseMixedCase, flags.UseAlias, flags.CombineSuite, flags.EnableDpv, flags.EnableRdi, flags.ReturnCodeOnlyProcessing, flags.EnableNcoa, flags.EnableAccumail });
        CustomerInfo paf = Stored<PafRecord>("pafs/PAF1.json").Customer;
        Assert.Equal(new[] { "Northwind", "100 Main St", "Springfield IL 62701", "217-555-0100", "Contoso", "200 Oak Ave", "Madison WI 53703", "608-555-0199" }, new[] { paf.ListProcessorName, paf.ListProcessorStreet, paf.ListProcessorLastLine, paf.ListProcessorPhone, paf.MailerName, paf.MailerStreet, paf.MailerLastLine, paf.MailerPhone });
    }

    [Fact]
    public void CancelStopsAJobOnce()
    {
        Upload();
        int jobId = Process();
        Assert.Equal(1, Module1.CancelNCOAJob(jobId, licenseKey, user));
        // The job is now cancelled rather than submitted, so a second cancel gives 0.
        Assert.Equal(0, Module1.CancelNCOAJob(jobId, licenseKey, user));
    }

    [Fact]
    public void PafStatusReportsAKnownPafAndForcesItOn()
    {
        // 7 is neither 0 nor 1, so it shows that the unknown-PAF call left the value untouched.
        int enabled = 7;
        Assert.Equal(0, Module1.PafStatus(Ansi("PAF1"), &enabled, 1));
        Assert.Equal(7, enabled);
        Upload();
        Process();
        Assert.Equal(1, Module1.PafStatus(Ansi("PAF1"), &enabled, 0));
        // Processing stored PAF1 with Enabled false, and forceEnabled 0 leaves it so.
        Assert.Equal(0, enabled);
        Assert.Equal(1, Module1.PafStatus(Ansi("PAF1"), &enabled, 1));
        Assert.Equal(1, enabled);
    }
}
