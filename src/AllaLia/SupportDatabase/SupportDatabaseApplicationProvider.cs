/*
 * Lists the agent's support items and runs the console upload used by the senddatabase mode. The
 * upload needs a support code and prints which items can be uploaded. It shows a spinner and a
 * progress line while uploading. It then reports success, cancellation or failure, and names a zip
 * file to send by hand when one was produced.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Consoles;
using QuabeNix.ZALVOTOInventory;
using QuabeNix.SupportDatabase;
using QuabeNix.ZALVOTOInventory.SupportDatabase;
using QuabeNix.AllaLia;
using QuabeNix.AllaLia.SupportDatabase;

namespace QuabeNix.AllaLia.SupportDatabase
{
    using System;
    using SupportDatabase;
    using Diagnostics;

    internal class SupportDatabaseApplicationProvider : ISupportDatabaseApplicationProvider
    {
        /// <summary>
        /// Items are created lazily as the sequence is enumerated, in the order shown.
        /// </summary>
        public IEnumerable<ISupportDatabaseItem> GetItems()
        {
            yield return new AgentDatabaseSupportItem();
            yield return new ScannerAndLogFilesSupportItem();
            yield return new ServiceLogFilesSupportItem();
            yield return new InstallerLogSupportItem();
            yield return new DebugLogDatabaseSupportItem();
            yield return new DeployLogDatabaseSupportItem();
            yield return new ApplicationEventLogSupportItem();
            yield return new MessageQueueLogsItem();
        }

        public static async Task ExecuteSendDatabase(string code)
        {
            // Without a code nothing is uploaded; the message is printed and the method returns.
            if (code.IsEmpty())
            {
                Console.WriteLine(SharedStrings.Error_Support_Code_Is_Required_to_Upload);
                Console.WriteLine();
                return;
            }

            // In QA mode, a code other than the test code only adds help text, and the upload
            // still goes ahead.
            if (AppInfo.IsQAMode && !code.EqualsIgnoreCaseOrdinal(UploadSupportDatabase.QATestCode))
            {
                Console.WriteLine(UploadSupportDatabase.GetQATestModeHelpText());
            }

            Console.WriteLine("The following files will be uploaded to support.example:");
            foreach (var item in UploadSupportDatabase.GetSupportItems())
            {
                // Only items whose CanUpload is true at this moment are listed.
                if (item.CanUpload)
                {
                    Console.WriteLine("\t" + item.Caption);
                }
            }

            SupportDatabaseUploadResults results;
            using (ConsoleSpinner.Start(CancellationToken.None))
            {
                results = await UploadSupportDatabase.ExecuteAsync(code, progress =>
                                                                         {
                                                                             // Each progress update rewrites the same line. The
                                                                             // carriage return goes back to the start, and
                                                                             // padding to the window width minus 5 clears
                                                                             // leftover text. For example, an 80-column window
                                                                             // gives 4 spaces plus 75 characters, 79 in all, so
                                                                             // the line does not wrap.
                                                                             Console.Write("\r    " + progress.PadRight(Console.WindowWidth - 5));
                                                                         });
            }

            if (results.Success)
            {
                Console.WriteLine("Success");
                if (results.TicketLink.IsNotEmpty())
                {
                    Console.WriteLine(results.TicketLink);
                }
            }
            else
            {
                if (results.IsCanceled)
                {
                    Console.WriteLine("Upload cancelled");
                }
                else
                {
                    Console.WriteLine(SharedStrings.Error_Database_Upload_Failed);

                    if (results.Error.IsNotEmpty)
                    {
                        Log.Current.Error(results.Error);
                        Console.WriteLine("\t" + results.Error.Message);
                    }
                }

                // When a zip was produced after a cancel or failure, the user is asked to send it
                // by hand.
                if (results.ZipFileName.IsNotEmpty())
                {
                    Console.WriteLine(SharedStrings.Prompt_Database_Upload_Please_Send_Following_Files);
                    Console.WriteLine("\t" + results.ZipFileName);
                }
            }
        }
    }
}
