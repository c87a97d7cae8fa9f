/*
 * Tests a worker service through a shared Service helper. Each test starts the service with
 * optional licence data or a SQL password, waits for given log text, then checks the log or the
 * rows of its tables. ResyncsOnlyWhenAnIdentityIsModified stops the service, restarts only its
 * worker, then edits identities.xml while it runs. SyncedService edits identities.xml before one
 * start, and xUnit shares that single synced instance across all SyncTests.
 */
using System.Xml.Linq;
using Xunit;
using static WorkerServiceACM_V5.Tests.Service;

namespace WorkerServiceACM_V5.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Three cases: no licence, a licence naming another device, and one carrying this
        /// machine's identifier.
        /// </summary>
        [Theory]
        [InlineData("", "No license found. Please upload a valid license.")]
        [InlineData("device=another-machine;users=0020", "Invalid license key or device.")]
        [InlineData("THIS-DEVICE;users=0020", "Cryptographic error: ")]
        public async Task StartsLogsItsLicenceAndStops(string licenseData, string logged)
        {
            await using var service = new Service();
            // Only the third case gets the real device identifier in place of the placeholder, so
            // only it passes the device check.
            await service.Start(licenseData: licenseData.Replace("THIS-DEVICE", DeviceIdentifier.GetDeviceIdentifier()));
            // Waiting for a finished job makes sure the licence outcome has been logged before
            // asserting.
            await WaitFor(() => Log.Contains("Searching New Identities job executed successfully"));
            Assert.Contains(logged, Log);
            await service.Stop();
            Assert.Contains("Timed Hosted Service is stopping.", Log);
        }

        [Fact]
        public async Task ResyncsOnlyWhenAnIdentityIsModified()
        {
            await using var service = new Service();
            await service.Start();
            await WaitFor(() => Log.Contains("The SyncUsers process was executed successfully"));
            // Baseline number of identities-job runs before the restart.
            int syncs = Count(": Identities job executed");
            await service.Stop();
            await service.StartWorker();
            // one run, with its minute's wait, though the Interval is a second
            await Task.Delay(4000);
            // Two checks of the stored maximum modifyTimestamp, one from each start, yet the next
            // assert requires that no further identities job ran.
            Assert.Equal(2, Count("Max modifyTimestamp DB:"));
            Assert.Equal(syncs, Count(": Identities job executed"));

            string file = Path.Combine(service.Data, "identities.xml");
            XDocument identities = XDocument.Load(file);
            // Identity 1002 gets a new first name and a newer modifyTimestamp, so the running
            // worker sees it as modified.
            XElement ben = identities.Root!.Elements().Single(e => e.Element("dn")!.Value.StartsWith("cn=1002,"));
            ben.Element("plasecFname")!.Value = "Benjamin";
            ben.Element("modifyTimestamp")!.Value = "20250101000000Z";
            identities.Save(file);
            // Users rows are id|first|middle|last, here with an empty middle name.
            await WaitFor(() => service.Rows("Users").Contains("1002|Benjamin||Ortiz"), 90);
            // IDENTITIES rows add the active flag and the timestamp, so 20250101000000Z is stored
            // as 2025-01-01 00:00:00.000.
            Assert.Contains("1002|Benjamin||Ortiz|1|2025-01-01 00:00:00.000", service.Rows("IDENTITIES"));
        }

        [Fact]
        public async Task AWrongSqlPasswordIsLoggedAndNothingIsWritten()
        {
            await using var service = new Service();
            await service.Start(sqlPassword: "wrong");
            // At least six failed logins means several attempts have run before checking that no
            // success was logged and no table was filled.
            await WaitFor(() => Count("Login failed for user 'sync'.") >= 6);
            Assert.DoesNotContain("The SyncUsers process was executed successfully", Log);
            foreach (string table in new[] { "IDENTITIES", "Identities_Groups", "Groups", "Token", "Users" })
                Assert.Empty(service.Rows(table));
        }
    }

    // One sync of the sample data, with eight more active identities so that eleven are active with names
    public sealed class SyncedService : IAsyncLifetime
    {
        public readonly Service Service = new Service();

        public async Task InitializeAsync()
        {
            string file = Path.Combine(Service.Data, "identities.xml");
            XDocument identities = XDocument.Load(file);
            // Each copy of the first identity gets dn X1 to X8 and a 2023 timestamp.
            for (int i = 1; i <= 8; i++)
            {
                var extra = new XElement(identities.Root!.Elements().First());
                extra.Element("dn")!.Value = $"cn=X{i},ou=identities,dc=plasec";
                extra.Element("modifyTimestamp")!.Value = "20230101000000Z";
                identities.Root.Add(extra);
            }
            identities.Save(file);
            await Service.Start();
            // Waiting for Groups and Token rows too, not only the success message, before any
            // fixture test reads the tables.
            await WaitFor(() => Log.Contains("The SyncUsers process was executed successfully")
                && Service.Rows("Groups").Count > 0 && Service.Rows("Token").Count > 0);
        }

        public async Task DisposeAsync()
        {
            await Service.DisposeAsync();
        }
    }

    public class SyncTests : IClassFixture<SyncedService>
    {
        private readonly Service service;

        /// <summary>
        /// Every test reads the same synced tables, so none may change them.
        /// </summary>
        public SyncTests(SyncedService synced)
        {
            service = synced.Service;
        }

        [Fact]
        public void IdentitiesHoldTheFirstTenActiveNamedOnesWithTheirRolesAndUsers()
        {
            List<string> identities = service.Rows("IDENTITIES");
            // Eleven identities qualify but only ten are stored; X8, the last one added, is left
            // out, and 1003 and 1004 are absent too.
            Assert.Equal(10, identities.Count);
            Assert.Contains("1001|Ana|M|Lopez|1|2024-01-10 08:00:00.000", identities);
            Assert.Contains("1005|Eva|L|Marin|1|2024-03-20 10:00:00.000", identities);
            Assert.DoesNotContain(identities, row => row.StartsWith("1003|") || row.StartsWith("1004|") || row.StartsWith("X8|"));
            Assert.Contains("Record with null or empty values", Log);

            List<string> roles = service.Rows("Identities_Groups");
            Assert.Contains("1001|R2", roles);
            Assert.Contains("1005|R3", roles);
            Assert.DoesNotContain(roles, row => row.StartsWith("1003|"));

            // Users must match the first four fields of IDENTITIES, compared after sorting both.
            Assert.Equal(identities.Select(row => string.Join("|", row.Split('|')[..4])).Order(), service.Rows("Users").Order());
        }

        [Fact]
        public void GroupsHoldTheNamedRoles()
        {
            // Sorting makes the check independent of row order.
            Assert.Equal(new[] { "R1|Staff", "R2|Security" }, service.Rows("Groups").Order());
        }

        [Fact]
        public void TokensHoldTheActiveOnesWithTheirIdentities()
        {
            Assert.Equal(new[] { "1001|50001|1", "1002|50002|1", "1005|50005|1" }, service.Rows("Token").Order());
        }
    }
}
