/*
 * Acts as a native caller of Module1: it turns its seven arguments into ANSI strings in unmanaged
 * memory, fills a zeroed customer record and settings record, then makes the five calls and prints
 * each result. The upload must come first, since processing looks up the uploaded zip by its file
 * name, and processing stores the PAF record that the two status calls read.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Plays the native host: it puts its strings and records into native memory, as ANSI and as the
/// C records, and makes Module1's five calls as native code makes them.
/// </summary>
internal static class Example
{
    private static unsafe int Main(string[] args)
    {
        // Any other count prints the usage and exits with 2 before anything is allocated.
        if (args.Length != 7)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <file> <download folder> <user> <password> <licence key> <toolkit key> <PAF id>");
            return 2;
        }
        string file = Path.GetFullPath(args[0]);
        // The upload zips the file into this path beside it, for example list.csv into
        // list.csv.zip.
        string zip = file + ".zip";
        string downloadFolder = Directory.CreateDirectory(args[1]).FullName;
        sbyte* user = Ansi(args[2]);
        sbyte* password = Ansi(args[3]);
        sbyte* licenseKey = Ansi(args[4]);
        sbyte* toolkitKey = Ansi(args[5]);
        sbyte* pafId = Ansi(args[6]);

        NCOACustomer* customer = (NCOACustomer*)NativeMemory.AllocZeroed((nuint)sizeof(NCOACustomer));
        Put(customer->ListProcessorName, "Northwind List Services");
        Put(customer->ListProcessorStreet, "100 Main St");
        Put(customer->ListProcessorLastLine, "Springfield IL 62701");
        Put(customer->ListProcessorPhone, "217-555-0100");
        Put(customer->MailerName, "Contoso Mailers");
        Put(customer->MailerStreet, "200 Oak Ave Ste 5");
        Put(customer->MailerLastLine, "Madison WI 53703");
        Put(customer->MailerPhone, "608-555-0199");
        // Zeroing leaves every flag not set below at 0, which means off.
        NCOALkupSettings* settings = (NCOALkupSettings*)NativeMemory.AllocZeroed((nuint)sizeof(NCOALkupSettings));
        settings->StdStreets = 1;
        settings->UseMixedCase = 1;
        settings->EnableDpv = 1;
        settings->EnableNcoa = 1;

        Console.WriteLine("UploadData(" + file + ", " + zip + ") = " + Module1.UploadData(null, user, password, Ansi(file), Ansi(zip)));
        // The returned job id is kept for the cancel at the end.
        int jobId = Module1.ProcessData(Ansi(zip), licenseKey, toolkitKey, pafId, user, customer, settings);
        Console.WriteLine("ProcessData(" + zip + ") = " + jobId);
        int enabled = 0;
        Console.WriteLine("PafStatus(" + args[6] + ", forceEnabled 0) = " + Module1.PafStatus(pafId, &enabled, 0) + ", enabled " + enabled);
        // forceEnabled 1 stores the PAF as enabled, so this reports it on whatever the first call
        // saw.
        Console.WriteLine("PafStatus(" + args[6] + ", forceEnabled 1) = " + Module1.PafStatus(pafId, &enabled, 1) + ", enabled " + enabled);
        // The service finds the download by file name, so the zip keeps the uploaded zip's name,
        // placed in the download folder.
        string downloadZip = Path.Combine(downloadFolder, Path.GetFileName(zip));
        Console.WriteLine("DownloadData(" + downloadZip + ", " + downloadFolder + ") = " + Module1.DownloadData(null, user, password, null, Ansi(downloadZip), Ansi(downloadFolder)));
        Console.WriteLine("CancelNCOAJob(" + jobId + ") = " + Module1.CancelNCOAJob(jobId, licenseKey, user));
        return 0;
    }

    private static unsafe sbyte* Ansi(string text)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(text);
    }

    // A record's field holds its text NUL-terminated, as native code leaves it.
    private static unsafe void Put(sbyte* field, string text)
    {
        // The appended NUL ends the text; the fields are 50 or 80 bytes, which the texts above
        // fit.
        byte[] bytes = Encoding.Latin1.GetBytes(text + "\0");
        Marshal.Copy(bytes, 0, (IntPtr)field, bytes.Length);
    }
}
