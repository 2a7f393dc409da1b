/*
 * Checks at most once a day whether a newer update bundle is published and, if so, downloads it
 * and replaces the Bin and Sheets folders beside the running assembly. performUpdate reads the
 * date on the first line of the saved checker file and, unless that date is today or later, starts
 * an asynchronous download of the remote checker file. Its completion handler compares the two
 * dates and calls downloadLatestSources only when the remote date is newer. The zip's completion
 * handler extracts the archive, swaps the folders, makes the new checker file the saved one and
 * shows its text in the form that performUpdate created, so performUpdate must run first.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using BeltaNia;
using Ionic.Zip;

namespace BeltaNia
{
    class uUpdater
    {
        /// <summary>
        /// Registry value name whose data, when present, replaces the built-in base URL for all
        /// update downloads.
        /// </summary>
        public const string regkey_UpdateUrl = "UpdateUrl";
        /// <summary>
        /// Expression-bodied, so the registry is read again each time a download URL is built.
        /// </summary>
        static string remoteUri => uRegistry.getRegistryData(uLicenses.regKey_GARTENIASoftware, regkey_UpdateUrl, "http://updates.example/Software/xlsDoorsnedeControles/_Updater/");
        static string myStringWebResource;
        static string updateCheckerFileName = @"sources.txt";
        /// <summary>
        /// getdllpath ends in a backslash, so every path below is a plain concatenation inside the
        /// Updates folder.
        /// </summary>
        static string updatePath = uGeneral.getdllpath() + @"Updates\";
        static string updateCheckerFile = updatePath + updateCheckerFileName;
        static string updateCheckerPrevName = @"sourcesprev.txt";
        public static string updateCheckerPrevFile = updatePath + updateCheckerPrevName;
        static string downloadedSourcesFileName = @"sources.zip";
        static string downloadedSourcesFile = updatePath + downloadedSourcesFileName;
        static ufmUpdated updatedForm = null;

        /// <summary>
        /// Returns the date written on the file's first line, or DateTime.MinValue when the file is
        /// absent, so a first run always looks older than any remote date.
        /// </summary>
        public static DateTime updatedOn(string filename)
        {
            if (File.Exists(filename))
            {
                return DateTime.Parse(System.IO.File.ReadAllLines(filename)[0]);
            }
            else
                return DateTime.MinValue;
        }

        public static void performUpdate()
        {
            var dt = updatedOn(updateCheckerPrevFile);
            
            // The saved date is the one written in the checker file, so a bundle dated today or
            // later suppresses further checks until a later day.
            if (dt >= DateTime.Today.Date) // daily we only perform 1 check
            {
                return;
            }
            else
            {
                // Created here but shown only by wc_DownloadUpdateSourcesCompleted, after
                // extraction succeeds or fails.
                updatedForm = new ufmUpdated();

                WebClient wc = new WebClient();
                // Uses the system proxy with the current user's credentials so the request can
                // pass an authenticating proxy.
                wc.Proxy = WebRequest.GetSystemWebProxy();
                wc.Proxy.Credentials = CredentialCache.DefaultCredentials;
                // DownloadFileAsync needs the target folder to exist, and CreateDirectory does
                // nothing if it already does.
                Directory.CreateDirectory(updatePath);

                myStringWebResource = remoteUri + updateCheckerFileName;

                wc.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadUpdateFileCompleted);
                wc.DownloadFileAsync(
                                // Param1 = Link of file
                                new System.Uri(myStringWebResource),
                                // Param2 = Path to save
                                updateCheckerFile
                            );

            }

        }

        public static void wc_DownloadUpdateFileCompleted(
            object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null && File.Exists(updateCheckerFile))
            {
                // Strictly newer only: equal dates leave the installed files untouched.
                if (updatedOn(updateCheckerFile) > updatedOn(updateCheckerPrevFile))
                {
                    downloadLatestSources();
                }
            }
        }

        public static void downloadLatestSources()
        {

            string myStringWebResource = remoteUri + downloadedSourcesFileName;

            WebClient wc = new WebClient();
            Directory.CreateDirectory(updatePath);
            // Removes a zip left from an earlier run; any failure, such as a locked file, is
            // ignored so the download still starts.
            try { File.Delete(downloadedSourcesFile); }
            catch { }

            wc.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadUpdateSourcesCompleted);
            wc.DownloadFileAsync(
                            // Param1 = Link of file
                            new System.Uri(myStringWebResource),
                            // Param2 = Path to save
                            downloadedSourcesFile
                        );
        }

        public static void wc_DownloadUpdateSourcesCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null && File.Exists(downloadedSourcesFile))
            {
                String ZipToUnpack = downloadedSourcesFile;
                String extractedFolder = "Extracted sources";
                try
                {
                    // Clears the earlier extraction so files from an older archive cannot be mixed
                    // in with the new ones.
                    if (Directory.Exists(updatePath + extractedFolder))
                    {
                        Directory.Delete(updatePath + extractedFolder, true);
                    }

                    // extract new files
                    using (ZipFile zip1 = ZipFile.Read(ZipToUnpack))
                    {
                        foreach (ZipEntry e1 in zip1)
                        {
                            e1.Extract(updatePath + extractedFolder, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }



                    // The installed Bin is deleted only when the archive supplies a replacement,
                    // because Directory.Move needs the target to be absent; an archive without Bin
                    // keeps the current one.
                    if (Directory.Exists(uGeneral.getdllpath() + "Bin") && Directory.Exists(updatePath + extractedFolder + @"\Bin"))
                    {
                        Directory.Delete(uGeneral.getdllpath() + "Bin", true);
                    }

                    if (Directory.Exists(uGeneral.getdllpath() + "Sheets") && Directory.Exists(updatePath + extractedFolder + @"\Sheets"))
                    {
                        Directory.Delete(uGeneral.getdllpath() + "Sheets", true);
                    }
                    
                    // move new files to Bin and Sheets folder
                    if (Directory.Exists(updatePath + extractedFolder + @"\Bin"))
                    {
                        Directory.Move(updatePath + extractedFolder + @"\Bin", uGeneral.getdllpath() + "Bin");
                    }
                    if (Directory.Exists(updatePath + extractedFolder + @"\Sheets"))
                    {
                        Directory.Move(updatePath + extractedFolder + @"\Sheets", uGeneral.getdllpath() + "Sheets");
                    }

                    // The checker file is rotated only after both folders have moved, so an
                    // exception earlier leaves the old date in place and the next start tries
                    // again.
                    File.Delete(updateCheckerPrevFile);
                    File.Move(updateCheckerFile, updateCheckerPrevFile);


                    // The whole checker file, including its date line, is rendered as HTML.
                    updatedForm.DisplayHtml(File.ReadAllText(updateCheckerPrevFile));
                    updatedForm.ShowDialog();
                }
                catch (Exception Ex)
                {
                    // Any exception from extraction or moving ends here and its message is
                    // appended to the fixed text.
                    updatedForm.DisplayHtml(@"De Dakosheets update is helaas mislukt. Start Excel opnieuw op om dit nogmaals te proberen.<br><img src=""http://www.google.com/images/errors/robot.png"" height=""70%""/><br><hr>" + Ex.Message);
                    updatedForm.ShowDialog();
                }
            }

        }

    }
}
