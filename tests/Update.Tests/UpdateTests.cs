/*
 * Runs the updater's steps against a temporary folder, a local HTTP file server and real registry
 * keys. Parallel runs are turned off because Settings keeps its state in static fields that
 * several tests overwrite. Each test gets a fresh temp folder, deleted afterwards, and removes any
 * registry keys it creates in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Update.Tests
{
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public UpdateTests()
        {
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        [Fact]
        public async Task UpdateRunDownloadsBacksUpInstallsAndRegisters()
        {
            string work = Folder("work"), current = Folder("current"), served = Folder("served");
            File.WriteAllText(Path.Combine(current, "Addin.dll"), "old");
            File.WriteAllText(Path.Combine(served, "Addin.dll"), "new");
            File.WriteAllText(Path.Combine(served, "UpdateTestAddin.vsto"), "manifest");
            const string addinKey = @"Software\Microsoft\Office\Excel\Addins\UpdateTestAddin";
            // This is recorded before anything is written, so the finally block deletes only the
            // part of the key path this test added.
            var created = FirstMissing(Registry.CurrentUser, addinKey);
            try
            {
                using (var server = new FileServer(served))
                {
                    // The Url elements point at the local server, and the Hash values must equal
                    // the MD5 of the served files or DownloadFileAsync throws.
                    File.WriteAllText(Path.Combine(work, "update.xml"), "<UpdateInfo><Files>" +
                        "<FileItem><Url>" + server.Url + "Addin.dll</Url><Path>Addin.dll</Path><Hash>22AF645D1859CB5CA6DA0C484F1F37EA</Hash></FileItem>" +
                        "<FileItem><Url>" + server.Url + "UpdateTestAddin.vsto</Url><Path>UpdateTestAddin.vsto</Path><Hash>7F5CB74AF5D7F4B82200738FDBDC5A45</Hash></FileItem>" +
                        "</Files></UpdateInfo>");
                    // Load reads update.xml from work, which is why the file is written first, and
                    // it takes current as CurrentVersion.
                    Settings.Load(Config(work, current));
                    foreach (FileItem file in Settings.Info.Files)
                    {
                        await Downloader.DownloadFileAsync(file.Url, file.Path, file.Hash);
                    }
                }
                // Prepare must run before Install, because it backs up the old Addin.dll, and
                // after Install that file already holds the new content.
                Installer.Prepare();
                Installer.Install();
                Registration.Apply();

                Assert.Equal("new", File.ReadAllText(Path.Combine(current, "Addin.dll")));
                Assert.Equal("manifest", File.ReadAllText(Path.Combine(current, "UpdateTestAddin.vsto")));
                Assert.Equal("old", File.ReadAllText(Path.Combine(current, "Backup", "Addin.dll")));
                Assert.False(File.Exists(Path.Combine(current, "Backup", "UpdateTestAddin.vsto")));
                using (var key = Registry.CurrentUser.OpenSubKey(addinKey))
                {
                    Assert.Equal("file:///" + Path.Combine(current, "UpdateTestAddin.vsto") + "|vstolocal", key.GetValue("Manifest"));
                    // LoadBehavior is stored as a DWord, so GetValue returns a boxed int that
                    // equals 3.
                    Assert.Equal(3, key.GetValue("LoadBehavior"));
                }
            }
            finally
            {
                // The false argument stops the cleanup from throwing if the key was never created.
                Registry.CurrentUser.DeleteSubKeyTree(created, false);
            }
        }

        [Fact]
        public async Task DownloaderSkipsUnchangedFileAndThrowsOnMissingOrChangedOne()
        {
            // This is set directly rather than through Load, since DownloadFileAsync reads only
            // workingDirectory.
            Settings.workingDirectory = temp;
            File.WriteAllText(Path.Combine(temp, "same.txt"), "abc");
            // Port 1 is closed: a fetch would throw.
            await Downloader.DownloadFileAsync("http://127.0.0.1:1/same.txt", "same.txt", "900150983CD24FB0D6963F7D28E17F72");

            var served = Folder("served");
            File.WriteAllText(Path.Combine(served, "changed.txt"), "abd");
            using (var server = new FileServer(served))
            {
                // The server answers 404 for a file it lacks, and WebClient reports that as a
                // WebException.
                await Assert.ThrowsAsync<WebException>(() => Downloader.DownloadFileAsync(server.Url + "missing.txt", "missing.txt", "0"));
                // changed.txt is not yet in temp, so it is downloaded, and the post-download hash
                // check then throws.
                await Assert.ThrowsAsync<InvalidDataException>(() => Downloader.DownloadFileAsync(server.Url + "changed.txt", "changed.txt", "900150983CD24FB0D6963F7D28E17F72"));
            }
        }

        [Fact]
        public void SavedWorkingDirectoryIsReadAtNextLoad()
        {
            var config = Path.Combine(temp, "Update.exe.config");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update.exe.config"), config);
            Settings.Load(config);
            // The test relies on the copied config having no workingDirectory value, so Load falls
            // back to the base directory.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, Settings.workingDirectory);

            // This writes into the config opened by the last Load, which is the copy in temp.
            Settings.SaveWorkingDirectory(temp);
            Settings.Load(config);
            Assert.Equal(temp, Settings.workingDirectory);
            Assert.Null(Settings.Info);
            Assert.NotEmpty(Settings.NewsList);
        }

        [Fact]
        public void OfficeRuntimeIsInstalledOnlyWithItsKey()
        {
            const string runtimeKey = @"SOFTWARE\Microsoft\VSTO Runtime Setup\v4R";
            Assert.False(OfficeRuntime.IsInstalled());
            var created = FirstMissing(Registry.LocalMachine, runtimeKey);
            try
            {
                Registry.LocalMachine.CreateSubKey(runtimeKey).Dispose();
                Assert.True(OfficeRuntime.IsInstalled());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(created, false);
            }
        }

        [Fact]
        public void BuildSummaryHoldsAddedErrors()
        {
            // The log is cleared before and after, so the asserts see only this error and later
            // tests start with an empty log.
            MessageLog.ClearErrors();
            Assert.Equal(string.Empty, MessageLog.BuildSummary());
            MessageLog.AddError("Ошибка загрузки файла: 404");
            Assert.Contains("Ошибка загрузки файла: 404", MessageLog.BuildSummary());
            MessageLog.ClearErrors();
        }

        private string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(temp, name)).FullName;
        }

        private string Config(string work, string current)
        {
            var config = Path.Combine(temp, "Update.exe.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"workingDirectory\" value=\"" + work +
                "\" /><add key=\"CurrentVersion\" value=\"" + current + "\" /></appSettings></configuration>");
            return config;
        }

        /// <summary>
        /// The outermost key of path that is not there yet: the one to delete after the test.
        /// </summary>
        private static string FirstMissing(RegistryKey root, string path)
        {
            var parts = path.Split('\\');
            // For "Software\Microsoft\…\UpdateTestAddin" the loop tries "Software", then
            // "Software\Microsoft", and so on, and returns the first prefix that won't open. The
            // last key is never checked, so path is returned when all its parents exist.
            for (var i = 1; i < parts.Length; i++)
            {
                var name = string.Join(@"\", parts, 0, i);
                using (var key = root.OpenSubKey(name))
                {
                    if (key == null)
                    {
                        return name;
                    }
                }
            }
            return path;
        }
    }

    /// <summary>
    /// Serves a folder's files on 127.0.0.1; 404 for the others.
    /// </summary>
    internal sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public readonly string Url;

        public FileServer(string folder)
        {
            // Binding to port 0 lets the system choose a free port, which is read back and
            // released before HttpListener takes it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // The background loop maps each request path to a file in the folder, for example
            // "/Addin.dll" to folder\Addin.dll.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var file = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(file))
                    {
                        var bytes = File.ReadAllBytes(file);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
