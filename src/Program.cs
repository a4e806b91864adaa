/*
 * Downloads a zipped client archive next to the running executable, then replaces the old client
 * folder with the archive's contents and launches the new executable. StartDownload begins an
 * asynchronous download whose event handlers write the static progress, error and completion
 * fields. PatchProcess polls those fields in a loop, redrawing one status line, and only after the
 * loop ends does it delete, extract and start the client.
 */
using System;
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Diagnostics;

namespace warp_patcher
{
    class Program
    {
        /// <summary>
        /// Written by the progress event and read by the polling loop in PatchProcess, hence
        /// volatile.
        /// </summary>
        static volatile int iDownloadProcess = 0;
        static string strInstallPath = "";
        static string strClientDownload = "";
        /// <summary>
        /// Last percentage shown on screen, so the status line is redrawn only when progress has
        /// moved forward.
        /// </summary>
        static int iLastPercentage = 0;
        static volatile bool bDownloadCompleted = false;
        static Exception exDownloadError = null;

        static void Main(string[] args)
        {

            Console.WriteLine("\n\n  █     █░ ▄▄▄       ██▀███   ██▓███  \n" +
                              " ▓█░ █ ░█░▒████▄    ▓██ ▒ ██▒▓██░  ██▒\n" +
                              " ▒█░ █ ░█ ▒██  ▀█▄  ▓██ ░▄█ ▒▓██░ ██▓▒\n" +
                              " ░█░ █ ░█ ░██▄▄▄▄██ ▒██▀▀█▄  ▒██▄█▓▒ ▒\n" +
                              " ░░██▒██▓  ▓█   ▓██▒░██▓ ▒██▒▒██▒ ░  ░\n" +
                              " ░ ▓░▒ ▒   ▒▒   ▓▒█░░ ▒▓ ░▒▓░▒▓▒░ ░  ░\n" +
                              "   ▒ ░ ░    ▒   ▒▒ ░  ░▒ ░ ▒░░▒ ░     \n" +
                              "   ░   ░    ░   ▒     ░░   ░ ░░       \n" +
                              "     ░          ░  ░   ░              \n\n");
            Console.WriteLine("Beep boop. Downloading the newest WARP version for you. \nJust sit back, relax and think about your next character!\n");
            PatchProcess();
        }

        public static void PatchProcess()
        {
            strInstallPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "/";
            strClientDownload = strInstallPath + "WARP.zip";
            Console.WriteLine("Starting download.");
            StartDownload();
            // Keeps looping until the download has completed and either an error was recorded or
            // the shown percentage has reached 100.
            while (!bDownloadCompleted || (iLastPercentage < 100 && exDownloadError == null))
            {
                if(iLastPercentage < iDownloadProcess)
                {
                    // Moves up one line so each update overwrites the previous status, starting
                    // with the "Starting download." line.
                    Console.SetCursorPosition(0, Console.CursorTop - 1);
                    ClearCurrentConsoleLine();
                    iLastPercentage = iDownloadProcess;
                    string statusText = "Download Process: " + iDownloadProcess.ToString() + "/100";
                    // Picks the message by threshold, e.g. 45 gives "Getting there...", while 99
                    // and 100 give "DONE!".
                    if (iDownloadProcess < 30)
                    {
                        statusText += " - This won't take long...";
                    }
                    else if(iDownloadProcess < 50)
                    {
                        statusText += " - Getting there...";
                    }
                    else if (iDownloadProcess < 70)
                    {
                        statusText += " - Halfway through!";
                    }
                    else if (iDownloadProcess < 99)
                    {
                        statusText += " - Almost...! <3";
                    }
                    else
                    {
                        statusText += " - DONE!";
                    }
                    Console.WriteLine(statusText);
                }
            }
            if (exDownloadError != null)
            {
                Console.WriteLine("Download failed: " + exDownloadError.Message);
                Environment.Exit(1);
            }

            string warpDir = strInstallPath + "WARP";
            try
            {
                Console.WriteLine("Deleting old client.");
                if (Directory.Exists(warpDir))
                {
                    // Recursive delete, so ZipFile.ExtractToDirectory does not find existing files
                    // of the old client in its way.
                    Directory.Delete(warpDir, true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not delete the old client: " + ex.Message);
                Environment.Exit(1);
            }
            Console.WriteLine("Unzipping new client.");
            // The archive is extracted into the install folder itself, and the launch step below
            // expects it to contain a WARP folder holding warp.exe.
            ZipFile.ExtractToDirectory(strClientDownload, strInstallPath);
            if (!string.IsNullOrEmpty(strClientDownload) && File.Exists(strClientDownload))
            {
                File.Delete(strClientDownload);
            }
            Console.WriteLine("Finished! Happy roleplaying!");
            string warpbinary = warpDir + "/warp.exe";
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(warpbinary)
            };
            process.Start();
        }

        public static void StartDownload()
        {
            using (var client = new WebClient())
            {
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
                // The error is stored before the volatile completion flag is set, so the loop sees
                // the error once it sees completion.
                client.DownloadFileCompleted += (sender, e) => { exDownloadError = e.Error; bDownloadCompleted = true; };
                // Returns at once; the WARP_PATCH_URL environment variable, when set, replaces the
                // built-in address.
                client.DownloadFileAsync(new Uri(Environment.GetEnvironmentVariable("WARP_PATCH_URL") ?? "https://patch-server.example/data/WARP.zip"), strClientDownload);
            }
        }

        private static void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Progress arrives as 0 to 100 and is only published here; the polling loop does all
            // drawing.
            iDownloadProcess = e.ProgressPercentage;
        }

        public static void ClearCurrentConsoleLine()
        {
            int currentLine = Console.CursorTop;
            Console.SetCursorPosition(0, Console.CursorTop);
            // Overwrites the whole line with spaces one window width long, then the cursor returns
            // to its start.
            Console.Write(new string(' ', Console.WindowWidth));
            Console.SetCursorPosition(0, currentLine);
        }

    }
}
