using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using JalnoNor;
using JalnoNor.Wizard;
using UpdateServer;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Each SharedResources made reads the server settings again (forms made without resources make
    /// one), so the tests that point them at a stand-in run alone.
    /// </summary>
    [CollectionDefinition("server settings", DisableParallelization = true)]
    public class ServerSettingsCollection { }

    /// <summary>
    /// The program's community and update clients against the stand-ins of stubs/, started here on loopback ports.
    /// </summary>
    [Collection("server settings")] // SettingsTests makes another SharedResources, which reads the server settings again
    public class ServerStandInTests
    {
        static readonly SharedResources resources = ProgramResources.Shared; // made first: it reads both server settings
        static readonly SharedResources withForm = ProgramResources.WithForm; // the virtual logger tests' one too, before a test points them at a stand-in
        static ServerStandInTests() { } // so both are made before the first test, not at the first read of a field

        static string StartCommunityServer()
        {
            string folder = Directory.CreateTempSubdirectory("community-").FullName;
            TcpListener listener = CommunityServerStandIn.Program.Start(0, folder);
            SharedResources.CommunityServer = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            return folder;
        }

        static string Template(string id, string title)
        {
            string dir = Directory.CreateTempSubdirectory("template-").FullName;
            DataSaver session = new DataSaver("session");
            session.Args["template id"] = id;
            session.Args["template title"] = session.Args["template short title"] = title;
            session.Args["template details"] = "[[NULL]]";
            session.Save(Path.Combine(dir, "session.plf"));
            DataSaver.WaitForSaves();
            return dir;
        }

        static TemplatesWizardStep.UserTemplate Offered(string id) =>
            new TemplatesWizardStep.UserTemplate(resources, Path.Combine(resources.GetDataLocationRoot(), "CommunityTemplates", id));

        [Fact]
        public void StartDownloadsTheSplashAndTheTemplateTheServerHolds()
        {
            string folder = StartCommunityServer();
            Directory.CreateDirectory(Path.Combine(folder, "splash"));
            File.WriteAllBytes(Path.Combine(folder, "splash", "Spring.png"), new byte[] { 137, 80, 78, 71 });
            Directory.CreateDirectory(Path.Combine(folder, "templates"));
            ZipFile.CreateFromDirectory(Template("A1", "Pendulum"), Path.Combine(folder, "templates", "A1.zip"));

            resources.UpdateSplashScreens();
            resources.UpdateTemplates();

            Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Path.Combine(resources.GetDataLocationRoot(), "SplashScreens", "Spring.png")));
            Assert.Equal("Pendulum", Offered("A1").ShortTitle);
        }

        [Fact]
        public void ASharedTemplateIsOfferedAtTheNextStart()
        {
            StartCommunityServer();
            string zip = Path.Combine(Directory.CreateTempSubdirectory("share-").FullName, "data.zip");
            ZipFile.CreateFromDirectory(Template("B2", "Cooling"), zip);

            Assert.Equal("yes", SharedResources.GetResponseFromCommunityServer("new template B2", out _, File.ReadAllBytes(zip), true));
            resources.UpdateTemplates();

            Assert.Equal("B2", Offered("B2").ID);
        }

        static Task<(bool, CommonFunctions.ProjectSummary)> CheckForUpdates(string installed)
        {
            var result = new TaskCompletionSource<(bool, CommonFunctions.ProjectSummary)>();
            CommonFunctions.GetApplicationSummary(installed, s => result.TrySetResult((true, s)), s => result.TrySetResult((false, s)));
            return result.Task;
        }

        [Fact]
        public async Task CheckForUpdatesReportsUpToDateANewerVersionAndNoServer()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The installed summary the program ships beside itself (src/PackageUpdates/Summary.txt: PhysLogger, version 1).
            string installed = System.Windows.Forms.Application.StartupPath, folder = Directory.CreateTempSubdirectory("updates-").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "master"));
            File.WriteAllText(Path.Combine(folder, "master", "projects.txt"), $"http://127.0.0.1:{port}/JalnoNor\n");
            Directory.CreateDirectory(Path.Combine(folder, "JalnoNor"));
            string summary = Path.Combine(folder, "JalnoNor", "Summary.txt");
            CommonFunctions.Repository = $"http://127.0.0.1:{port}";

            var (found, s) = await CheckForUpdates(installed);
            Assert.False(found);
            Assert.Null(s.Title); // no server: the settings page says the update server could not be reached

            HttpListener server = UpdateServerStandIn.Program.Start(port, folder);
            File.WriteAllText(summary, "Application Title = PhysLogger\nApp ID = PhysLogger\nCurrent Version = 1\n");
            (found, s) = await CheckForUpdates(installed);
            Assert.True(found && s.LatestVersion == 1 && s.CurrentVersion == 1);

            File.WriteAllText(summary, "Application Title = PhysLogger\nApp ID = PhysLogger\nCurrent Version = 2\nWhats New = faster plots\n");
            (found, s) = await CheckForUpdates(installed);
            Assert.True(found && s.LatestVersion == 2 && s.CurrentVersion == 1);
            Assert.Equal("faster plots", s.WhatsNew);
            server.Stop();
        }
    }
}
