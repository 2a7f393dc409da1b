/*
 * Runs the updater against a Python static file server that serves sources.txt and sources.zip
 * from a temp folder. The update URL setting points at that server, and Updates\sourcesprev.txt
 * holds the date of the last update. The tests check that newer sources replace Bin (when the zip
 * contains it) and Sheets and show the notes. They also check that sources that are not newer
 * change nothing, and that a check already made today sends no request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Xunit;

namespace BeltaNia.Tests
{
    public class UpdaterTests : AddinTest
    {
        /// <summary>
        /// A fresh folder per test instance, so runs never see each other's files.
        /// </summary>
        readonly string served = Path.Combine(Path.GetTempPath(), "beltania-updates-" + Guid.NewGuid());
        static readonly string Prev = Dll + @"Updates\sourcesprev.txt";
        Process server;

        // A plain static file server over a folder with sources.txt (dated) and sources.zip.
        void Serve(DateTime date, bool withBin = true)
        {
            Directory.CreateDirectory(served);
            // The first line is the date in the current culture's format. The rest is the notes
            // text that the tests wait for in sourcesprev.txt.
            File.WriteAllText(Path.Combine(served, "sources.txt"), date.ToString() + "\r\n<b>New sheets</b>");
            using (var zip = new ZipFile())
            {
                if (withBin) zip.AddEntry("Bin/Resources/new.txt", "new");
                zip.AddEntry("Sheets/Beams/Steel/New.xltm", "template");
                zip.Save(Path.Combine(served, "sources.zip"));
            }
            var port = LeaseServer.FreePort();
            server = LeaseServer.StartPython("-m http.server --bind 127.0.0.1 " + port + " --directory \"" + served + "\"", port);
            SetSetting(uUpdater.regkey_UpdateUrl, "http://127.0.0.1:" + port + "/");
            // old.txt marks the existing Bin contents. The tests expect a zip with Bin to remove
            // it and a zip without Bin to leave it.
            File.WriteAllText(Dll + @"Bin\Resources\old.txt", "old");
            Directory.CreateDirectory(Dll + "Updates");
        }

        // Starts the update with a Windows Forms context, as in Excel, and pumps its events until
        // done or 20 s, then a second more for what may follow.
        static void Update(Func<bool> done)
        {
            var context = SynchronizationContext.Current;
            // performUpdate runs under a WindowsFormsSynchronizationContext, so work it posts back
            // arrives through the message loop that DoEvents pumps here. The previous context is
            // restored afterwards.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                uUpdater.performUpdate();
                var watch = Stopwatch.StartNew();
                while (!done() && watch.Elapsed < TimeSpan.FromSeconds(20)) { Application.DoEvents(); Thread.Sleep(20); }
                watch.Restart();
                while (watch.Elapsed < TimeSpan.FromSeconds(1)) { Application.DoEvents(); Thread.Sleep(20); }
            }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
        }

        [Fact]
        public void NewerSourcesAreInstalledAndTheNotesShown()
        {
            Serve(DateTime.Today);
            File.WriteAllText(Prev, DateTime.Today.AddDays(-2).ToString());

            // Done once sourcesprev.txt holds the new notes. The single dialog is the update
            // notice.
            var dialogs = Dialogs.Run(() => Update(() => File.ReadAllText(Prev).Contains("New sheets")));

            Assert.Equal("ufmUpdated: Update ", Assert.Single(dialogs));
            Assert.True(File.Exists(Dll + @"Bin\Resources\new.txt"));
            Assert.False(File.Exists(Dll + @"Bin\Resources\old.txt"));
            Assert.True(File.Exists(Dll + @"Sheets\Beams\Steel\New.xltm"));
            Assert.Equal(DateTime.Today, uUpdater.updatedOn(Prev));
        }

        [Fact]
        public void SourcesWithoutBinReplaceOnlyTheSheets()
        {
            Serve(DateTime.Today, withBin: false);
            File.WriteAllText(Prev, DateTime.Today.AddDays(-2).ToString());

            var dialogs = Dialogs.Run(() => Update(() => File.ReadAllText(Prev).Contains("New sheets")));

            Assert.Equal("ufmUpdated: Update ", Assert.Single(dialogs));
            Assert.True(File.Exists(Dll + @"Bin\Resources\old.txt"));
            Assert.True(File.Exists(Dll + @"Sheets\Beams\Steel\New.xltm"));
        }

        [Fact]
        public void SourcesThatAreNotNewerReplaceNothing()
        {
            Serve(DateTime.Today.AddDays(-2));
            File.WriteAllText(Prev, DateTime.Today.AddDays(-2).ToString());

            // Done once sources.txt has been downloaded. The zip must not be fetched, and the
            // stored date stays two days back.
            Update(() => File.Exists(Dll + @"Updates\sources.txt"));

            Assert.True(File.Exists(Dll + @"Bin\Resources\old.txt"));
            Assert.False(File.Exists(Dll + @"Updates\sources.zip"));
            Assert.Equal(DateTime.Today.AddDays(-2), uUpdater.updatedOn(Prev));
        }

        [Fact]
        public void AnUpdateCheckedTodayMakesNoRequest()
        {
            Serve(DateTime.Today);
            File.WriteAllText(Prev, DateTime.Today.ToString());

            // done is true at once, so only the extra second of pumping runs before checking that
            // nothing was downloaded.
            Update(() => true);

            Assert.False(File.Exists(Dll + @"Updates\sources.txt"));
            Assert.True(File.Exists(Dll + @"Bin\Resources\old.txt"));
        }

        public override void Dispose()
        {
            // Kills the file server first, ignoring a process that is already gone, then lets the
            // base class restore the settings.
            try { server?.Kill(); } catch { }
            base.Dispose();
        }
    }
}
