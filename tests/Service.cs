using System.Text;
using AcmServerStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkerServiceACM_V5.Tests
{
    // The Worker hosted as Program.cs hosts it, against both stand-ins on free ports, with settings written
    // beside the test binary (Interval 1) and a copy of the access-control stand-in's sample data.
    public sealed class Service : IAsyncDisposable
    {
        private static readonly string Folder = AppContext.BaseDirectory;
        public readonly string Data = Directory.CreateTempSubdirectory().FullName;
        private readonly string database;
        private WebApplication? acm;
        private IHost? host;

        static Service()
        {
            // every run of the Worker blocks a pool thread for a minute
            ThreadPool.SetMinThreads(200, 200);
        }

        public Service()
        {
            database = Path.Combine(Data, "acm.db");
            foreach (string file in Directory.GetFiles(Path.Combine(Folder, "data")))
                File.Copy(file, Path.Combine(Data, Path.GetFileName(file)));
        }

        public static string Log => File.Exists(Path.Combine(Folder, "LogService.txt")) ? File.ReadAllText(Path.Combine(Folder, "LogService.txt")) : "";

        public static int Count(string part) => Log.Split(part).Length - 1;

        public async Task Start(string sqlPassword = "SyncPass1", string licenseData = "")
        {
            int sqlPort = new TdsServer(database, Path.Combine(Folder, "schema.sql"), "sync", "SyncPass1").Start(0);
            acm = AcmServer.Create(new[] { "--port", "0", "--data", Data });
            await acm.StartAsync();
            int acmPort = new Uri(acm.Urls.First()).Port;
            File.Delete(Path.Combine(Folder, "LogService.txt"));
            File.WriteAllText(Path.Combine(Folder, "appsettings.json"), $$"""
                {
                  "Sql_Server": "localhost,{{sqlPort}}", "Sql_Database": "ACM", "Sql_Usr": "sync",
                  "Sql_Pwd": "{{Convert.ToBase64String(Encoding.UTF8.GetBytes(sqlPassword))}}",
                  "Avigilon_Srv": "localhost:{{acmPort}}", "Avigilon_Usr": "api", "Avigilon_Pwd": "QXBpUGFzczE=",
                  "Interval": "1", "Debug": "False", "Trusted_Connection": "false",
                  "LicenseData": "{{licenseData}}", "LicenseSignature": "c2lnbmF0dXJl", "PublicKey": "a2V5"
                }
                """);
            await StartWorker();
        }

        // a new Worker, against the same stand-ins and database
        public async Task StartWorker()
        {
            host?.Dispose();
            host = Host.CreateDefaultBuilder().UseWindowsService().ConfigureServices(services => services.AddHostedService<Worker>()).Build();
            await host.StartAsync();
        }

        public async Task Stop()
        {
            await host!.StopAsync();
            // lets the jobs already started end before the stand-ins go
            await Task.Delay(1000);
        }

        public List<string> Rows(string table)
        {
            using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
            connection.Open();
            using var command = new SqliteCommand($"SELECT * FROM {table}", connection);
            using SqliteDataReader reader = command.ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
            return rows;
        }

        public static async Task WaitFor(Func<bool> condition, int seconds = 30)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                await Task.Delay(100);
            Assert.True(condition());
        }

        public async ValueTask DisposeAsync()
        {
            await Stop();
            await acm!.DisposeAsync();
            host!.Dispose();
        }
    }
}
