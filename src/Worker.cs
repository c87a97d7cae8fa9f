/*
 * Copies identity, role and token records from a remote HTTPS XML API into SQL Server tables on a
 * timer. ExecuteAsync reads appsettings.json next to the executable, decrypts the stored
 * passwords, builds the connection string and sets a record cap from the license (10 when there is
 * no valid license). It then awaits diff on every PeriodicTimer tick. diff compares the newest
 * modifyTimestamp stored in the Identities table with the identities the API returns since that
 * moment. When the two differ, diff starts DoWork, DoWork_Groups and DoWork_tokens, and each of
 * them replaces one or more tables through a truncate plus bulk copy in its own transaction. The
 * connection and credential properties are shared state written by ExecuteAsync and read by every
 * job, and all messages go through LogError to a text file.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Globalization;
using System.Security.Principal;
using System.Management;
using System.Linq;
using System.Net;
using System.Text;

namespace WorkerServiceACM_V5
{
    public class Worker : BackgroundService
    {
        private readonly IHostEnvironment _environment;

        private Timer? _timer = null;
        private Timer? _timer2 = null;
        private Timer? _timer3 = null;
        /// <summary>
        /// Path of the text log, assigned at the top of each ExecuteAsync pass. Until then it is
        /// null, so StreamWriter throws inside LogError and that message goes to _logger instead.
        /// </summary>
        private string? logFilePath;


        private readonly ILogger<Worker> _logger;

        public string? host { get; set; }
        public string? AvigilonUsr { get; set; }

        public string? AvigilonPwd { get; set; }

        public string? SqlServer { get; set; }

        public string? SqlDatabase { get; set; }
        public string? SqlUsr { get; set; }
        public string? SqlPwd { get; set; }
        /// <summary>
        /// Seconds between PeriodicTimer ticks. PeriodicTimer rejects a zero or negative period,
        /// and int.Parse throws when the setting is missing or not numeric, so either case ends
        /// ExecuteAsync before any sync runs.
        /// </summary>
        public int Interval { get; set; }
        /// <summary>
        /// Built by UpdateConnectionString. Every SQL method opens its own short-lived connection
        /// with it, so it must be set before the first tick.
        /// </summary>
        public string? stringCon { get; set; }
        /// <summary>
        /// Compared against the exact, case-sensitive text "True" in every debug check, unlike
        /// Trusted_Connection, which goes through bool.Parse.
        /// </summary>
        public string? DebugApp { get; set; }
        public bool Trusted_Connection { get; set; }

        public int Control1 = 1;
        public int Control2 = 1;
        public int Control3 = 1;
        public int contador = 0;

        // Objeto estático para sincronizar los accesos al archivo de log
        private static readonly object logLock = new object();


        /// <summary>
        /// The injected logger is used only as a fallback when LogError cannot write to the log
        /// file.
        /// </summary>
        public Worker(ILogger<Worker> logger)
        {
            _logger = logger;
        }


        /// <summary>
        /// Loads settings, checks the license, then drives diff on a fixed period until the host
        /// cancels stoppingToken.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The whole setup runs again only after the timer loop below ends. That loop leaves
            // only through cancellation, so settings are read once per service start.
            while (!stoppingToken.IsCancellationRequested)
            {
                // Obtiene el directorio base del ejecutable del servicio
                string executablePath = AppDomain.CurrentDomain.BaseDirectory;

                // Define la ruta completa del archivo de log
                logFilePath = Path.Combine(executablePath, "LogService.txt");

                // Build the configuration
                var configuration = new ConfigurationBuilder()
                    .SetBasePath(executablePath)
                    .AddJsonFile("appsettings.json")
                    .Build();

                // Retrieve connection string data
                SqlServer = configuration["Sql_Server"];
                SqlDatabase = configuration["Sql_Database"];
                SqlUsr = configuration["Sql_Usr"];
                // Passwords are stored as Base64 text of machine-scope DPAPI output. A missing
                // key, bad Base64 or data protected on another machine throws here and stops
                // ExecuteAsync.
                SqlPwd = DecryptString(configuration["Sql_Pwd"]);

                // Retrieve Avigilon Server data
                host = configuration["Avigilon_Srv"];
                AvigilonUsr = configuration["Avigilon_Usr"];
                AvigilonPwd = DecryptString(configuration["Avigilon_Pwd"]);

                // Parsed as a whole number of seconds. For example, "30" gives a 30-second
                // PeriodicTimer period.
                Interval = int.Parse(configuration["Interval"]);
                DebugApp = configuration["Debug"];
                // bool.Parse accepts "True" or "false" in any letter case and throws on anything
                // else, including a missing key.
                Trusted_Connection = bool.Parse(configuration["Trusted_Connection"]);

                // Update the connection string based on the 'Trusted_Connection' option
                UpdateConnectionString();
                var licenseData = configuration["LicenseData"];
                var licenseSignature = configuration["LicenseSignature"];
                var publicKey = configuration["PublicKey"];
                // Device identity checked by the license validator together with the signed
                // license data.
                var deviceId = DeviceIdentifier.GetDeviceIdentifier();
                // Default cap on accepted identities per run. It is kept whenever the license is
                // absent, rejected or throws during validation.
                int nodeCount = 10;

                // All four values must be non-empty before validation is attempted. Otherwise the
                // "No license found" branch logs and the default cap stays.
                if (!string.IsNullOrEmpty(licenseData) &&
                    !string.IsNullOrEmpty(licenseSignature) &&
                    !string.IsNullOrEmpty(publicKey) &&
                    !string.IsNullOrEmpty(deviceId))
                {
                    try
                    {
                        if (LicenseValidator.ValidateLicense(licenseData, licenseSignature, publicKey, deviceId))
                        {
                            // Only a license that passes validation changes the cap. The count
                            // comes from the last four characters of the license data.
                            nodeCount = GetNodeCountFromLicense(licenseData);
                        }
                        else
                        {
                            LogError("Invalid license key or device.");
                        }
                    }
                    catch (CryptographicException ex)
                    {
                        // Validation failures are logged, not rethrown, so the service still runs
                        // with the default cap of 10.
                        LogError("Cryptographic error: " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        LogError("Unexpected error: " + ex.Message);
                    }
                }
                else
                {
                    LogError("No license found. Please upload a valid license.");
                }

                // Log de los datos de conexión en modo debug

                if (DebugApp == "True")
                    LogError($@"Data Source={SqlServer};Initial Catalog={SqlDatabase};User ID={SqlUsr};Password=");


                // The first tick arrives one Interval after this point, not immediately. So the
                // first sync after start-up waits a full period.
                using (PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromSeconds(Interval)))
                {
                    try
                    {
                        // If a diff run outlasts the period, PeriodicTimer buffers at most one
                        // tick, so runs do not pile up. The next run starts as soon as the current
                        // one finishes.
                        while (await timer.WaitForNextTickAsync(stoppingToken))
                        {
                            // Awaiting diff keeps its runs from overlapping, including diff's
                            // 60-second pause. The three refresh jobs diff starts are not awaited
                            // and run on their own.
                            await diff(nodeCount).WaitAsync(stoppingToken);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // WaitForNextTickAsync and WaitAsync both throw OperationCanceledException
                        // when stoppingToken is cancelled, which brings execution here.
                        LogError("Timed Hosted Service is stopping.");
                    }
                    // The token is already cancelled at this point, so this delay ends by
                    // cancellation too and ExecuteAsync exits.
                    await Task.Delay(1000, stoppingToken);
                }
            }
        }


        /// <summary>
        /// Queues a background task and returns it at once. The task reads the newest stored
        /// modifyTimestamp, fetches identities changed at or after it and keeps up to nodeCount
        /// active, fully named ones in a DataTable. It launches the three full-refresh jobs only
        /// when the newest kept timestamp, formatted to the second, differs from the stored one.
        /// The while loop body runs once because of the break at its end.
        /// </summary>
        private Task diff(int nodeCount)
        {
            Task run = Task.Run(async () =>
            {
                while (true)
                {

                    string result;


                    // Calcula la fecha máxima de modificación en la base de datos

                    string maxModifyTimestampDB = "";

                    // Returns 2000-01-01 when Identities is empty or the query fails, so the
                    // filter then asks for every identity changed since that date.
                    DateTime maxModifyTimestampDBTimestamp = GetMaxModifyTimestamp();

               
                    // Formats as yyyyMMddHHmmss plus "Z". For example, the 2000-01-01 default
                    // becomes "20000101000000Z", the same format the API returns.
                    maxModifyTimestampDB = ConvertToString(maxModifyTimestampDBTimestamp);

                    try
                    {
                        HttpClientHandler clientHandler = new HttpClientHandler();
                        using (var client = new HttpClient(clientHandler))
                        {

                            // The filter uses >=, so identities changed exactly at the stored time
                            // come back again. When nothing changed, the newest returned timestamp
                            // therefore equals the stored one.
                            string url = $"https://{host}/identities.xml?filter=(modifyTimestamp>={maxModifyTimestampDB})";
                            LogError("Last modifyTimestamp>=" + maxModifyTimestampDB);
                            // Codificar usuario y contraseña en Base64
                            var byteArray = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{AvigilonUsr}:{AvigilonPwd}"));
                            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", byteArray);

                            // Blocks the pool thread until the response body is read. The status
                            // code is not inspected, so a non-XML body makes XDocument.Parse
                            // throw, and the catch below logs it.
                            var response = client.GetAsync(url).Result;
                            result = response.Content.ReadAsStringAsync().Result;
                        }
                     

                        string dn = "";
                        string cn = "";
                        string name = "";
                        string middleName = "";
                        string lastname = "";
                        string status = "";
                        string modifyTimestamp = "";

                        XDocument xmlDoc = XDocument.Parse(result);
                        // Descendants matches identity elements at any depth, in document order.
                        // That order decides which identities fit under the nodeCount cap.
                        IEnumerable<XElement> identities = xmlDoc.Descendants("identity");

                        // Crear DataTable
                        DataTable dataTable = new DataTable();
                        dataTable.Columns.Add("cn", typeof(string));
                        dataTable.Columns.Add("plasecFname", typeof(string));
                        dataTable.Columns.Add("plasecMI", typeof(string));
                        dataTable.Columns.Add("plasecLname", typeof(string));
                        dataTable.Columns.Add("plasecIdstatus", typeof(string));
                        // Typed as DateTime so GetMaxModifyTimestampFromDataTable can take the
                        // maximum. Unparseable timestamps are stored as DateTime.MinValue.
                        dataTable.Columns.Add("modifyTimestamp", typeof(DateTime));

                 
              
                        // Inicializa el recuento de nodos procesados
                        int processedNodes = 1;

                        // processedNodes starts at 1 and rises only for accepted rows, so at most
                        // nodeCount rows are kept. With nodeCount 10, the tenth accepted row
                        // raises it to 11 and the next identity triggers the break.
                        foreach (var identity in identities)
                        {
                            // Verifica si se ha alcanzado el límite de nodos a procesar
                            if (processedNodes > nodeCount)
                            {
                                break;
                            }

                            // Extrae los valores de cada elemento identity
                            dn = identity.Element("dn")?.Value;
                            // ExtractValueFromDn calls IndexOf on dn, so an identity without a dn
                            // element throws here. That ends the whole run through the outer
                            // catch.
                            cn = ExtractValueFromDn(dn, "cn");
                            name = identity.Element("plasecFname")?.Value;
                            middleName = identity.Element("plasecMI")?.Value;
                            lastname = identity.Element("plasecLname")?.Value;
                            status = identity.Element("plasecIdstatus")?.Value;
                            modifyTimestamp = identity.Element("modifyTimestamp")?.Value;

                            // Log para debug
                            if (DebugApp == "True")
                            LogError(name + " " + lastname +" last modifyTimestamp: " + modifyTimestamp);

                            // Verifica si los campos requeridos no están vacíos
                            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(lastname))
                            {
                                // Reached only for identities that have both names. A missing or
                                // non-numeric status throws and ends the run, and only status 1
                                // rows are added and counted against the cap.
                                if (int.Parse(status) == 1)
                                {
                                    // Inserta el registro en la tabla
                                    dataTable.Rows.Add(cn, name, middleName, lastname, status, ConvertToDateTime(modifyTimestamp));
                                    processedNodes++; // Incrementa el contador de nodos procesados
                                }
                            }
                            else
                            {
                                // Log para registros con valores vacíos
                                LogError($"Record with null or empty values ​​found: plasecFname = {name}, plasecLname = {lastname}");
                            }
                        }


                        // Newest timestamp among the kept rows. It is 2000-01-01 when no row was
                        // kept, matching the default used for an empty Identities table.
                        DateTime newMaxModifyTimestampDBTimestamp = GetMaxModifyTimestampFromDataTable(dataTable);

                        LogError("Max modifyTimestamp NEW: " + ConvertToString(newMaxModifyTimestampDBTimestamp));
                        LogError("Max modifyTimestamp DB: " + maxModifyTimestampDB);

                        // Compared as formatted strings, so precision is whole seconds. An empty
                        // database and an empty response both give "20000101000000Z" and nothing
                        // is refreshed, while a non-empty database with no kept rows differs and
                        // triggers a refresh.
                        if (ConvertToString(newMaxModifyTimestampDBTimestamp) == maxModifyTimestampDB)
                        {
                        }
                        else
                        {
                         // Update all if the timestamp is different
                         DoWork(nodeCount);
                         DoWork_Groups();
                         DoWork_tokens();
                        }


                        // Espera 60 segundos entre consultas
                        Thread.Sleep(60000);
                    }

                    catch (Exception ex)
                    {
                        // Any failure in fetching, parsing or filtering is only logged. The task
                        // still completes normally, so ExecuteAsync keeps ticking.
                        LogError("Error accessing the database: " + ex.Message);
                    }
                    // Ends the loop after one pass, whether the pass succeeded or failed.
                    break;
                }
            });



            // Runs right after the task is queued, so the logged time marks when the run started,
            // not when it finished.
            LogError("Searching New Identities job executed successfully at: " + DateTime.Now.ToString());
            return run;
        }



        /// <summary>
        /// Starts a background full refresh of identities and their role memberships, then returns
        /// without waiting. It fetches all identities with a last name, keeps up to nodeCount
        /// active ones that have both names and records each kept identity's role cn values. It
        /// then replaces IDENTITIES and Identities_Groups and runs SYNCUSERS.
        /// </summary>
        private void DoWork(int nodeCount)
        {
            // Tu consulta a la api

            // Ejecutar el trabajo en segundo plano utilizando Task.Run para manejar las pausas asíncronas
            Task.Run(async () =>
            {
             

                while (true)
                {


                    try
                    {
                        HttpClientHandler clientHandler = new HttpClientHandler();
                        string result;
                        using (var client = new HttpClient(clientHandler))
                        {

                            // Filters on plasecLname with a wildcard instead of a timestamp, so
                            // every call reloads the complete list.
                            string url = "https://" + host + "/identities.xml?filter=plasecLname=*";

                            // Codificar usuario y contraseña en Base64
                            var byteArray = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{AvigilonUsr}:{AvigilonPwd}"));
                            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", byteArray);

                            var response = client.GetAsync(url).Result;
                            result = response.Content.ReadAsStringAsync().Result;
                        }


                        string dn = "";
                        string cn = "";
                        string name = "";
                        string middleName = "";
                        string lastname = "";
                        string status = "";
                        string modifyTimestamp = "";

                        XDocument xmlDoc = XDocument.Parse(result);
                        IEnumerable<XElement> identities = xmlDoc.Descendants("identity");

                        // Crear DataTable para identidades
                        DataTable dataTable = new DataTable();
                        dataTable.Columns.Add("cn", typeof(string));
                        dataTable.Columns.Add("plasecFname", typeof(string));
                        dataTable.Columns.Add("plasecMI", typeof(string));
                        dataTable.Columns.Add("plasecLname", typeof(string));
                        dataTable.Columns.Add("plasecIdstatus", typeof(string));
                        dataTable.Columns.Add("modifyTimestamp", typeof(DateTime));


                        // Crear DataTable para identidades y grupos
                        DataTable dataTableIdentitiesGroups = new DataTable();
                        // Pairs table with one row per identity and role. Its column order must
                        // match Identities_Groups because the bulk copy maps columns by position.
                        dataTableIdentitiesGroups.Columns.Add("cn_identities", typeof(string));
                        dataTableIdentitiesGroups.Columns.Add("cn_groups", typeof(string));

                      
                        // Inicializa el recuento de nodos procesados y el total de registros con valores vacíos
                        int processedNodes = 1;
                        // Counts only identities missing a first or last name. Identities dropped
                        // for a status other than 1 are not counted.
                        int totalEmptyValues = 0; // Contador para registros con valores vacíos

                        // Same cap rule as in diff: at most nodeCount accepted identities, counted
                        // from 1 and checked with >.
                        foreach (var identity in identities)
                        {
                            // Verifica si se ha alcanzado el límite de nodos a procesar
                            if (processedNodes > nodeCount)
                            {
                                break;
                            }

                            // Extrae los valores de cada elemento identity
                            dn = identity.Element("dn")?.Value;
                            cn = ExtractValueFromDn(dn, "cn");
                            name = identity.Element("plasecFname")?.Value;
                            middleName = identity.Element("plasecMI")?.Value;
                            lastname = identity.Element("plasecLname")?.Value;
                            status = identity.Element("plasecIdstatus")?.Value;
                            modifyTimestamp = identity.Element("modifyTimestamp")?.Value;

                            // Log para debug
                            if (DebugApp == "True")
                            LogError(name + " " + lastname + " " + modifyTimestamp);

                            // Extrae los valores de plasecidentityRoleDN
                            var roleCnValues = identity.Descendants("plasecidentityRoleDN").Select(node => ExtractValueFromDn(node.Value, "cn")).ToList();

                            // Verifica si los campos requeridos no están vacíos
                            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(lastname))
                            {
                                // A missing or non-numeric status throws and aborts this refresh,
                                // so neither IDENTITIES nor Identities_Groups is touched in that
                                // run.
                                if (int.Parse(status) == 1)
                                {
                                    // Inserta el registro en la tabla de identidades
                                    dataTable.Rows.Add(cn, name, middleName, lastname, status, ConvertToDateTime(modifyTimestamp));

                                    // Inserta los valores de plasecidentityRoleDN en la tabla de identidades y grupos
                                    foreach (var roleCn in roleCnValues)
                                    {
                                        // Membership rows are added only for kept identities, so
                                        // every cn_identities value also appears in the identities
                                        // table. A role DN without "cn=" adds an empty cn_groups
                                        // value.
                                        dataTableIdentitiesGroups.Rows.Add(cn, roleCn);
                                    }

                                    processedNodes++; // Incrementa el contador de nodos procesados
                                }

                            }
                            else
                            {
                                totalEmptyValues++; // Incrementa el contador de registros con valores vacíos

                                // Log para registros con valores vacíos
                                LogError($"Record with null or empty values ​​found: plasecFname = {name}, plasecLname = {lastname}");
                            }
                        }

                        // Imprime el total de registros con valores vacíos al final
                        LogError($"Total records with empty values: {totalEmptyValues}");




                        // Each of these three calls commits or rolls back on its own. If the
                        // memberships copy fails, the new identities stay committed and SyncUsers
                        // still runs.
                        BulkInsertData_Identities(dataTable);
                        BulkInsertData_Identities_Group(dataTableIdentitiesGroups);
                        // Syn users table and identities table
                         SyncUsers();



                        // Espera 60 segundos entre consultas
                        Thread.Sleep(60000);




                    }
                    catch (Exception ex)
                    {
                        // Log the exception
                        LogError("Error accessing the database: " + ex.Message);
                    }

                    // Exits after a single pass, which includes the 60-second pause.
                    break;




                }
            });



            // Logged as soon as the task is queued, before the refresh has finished.
            LogError("Identities job executed successfully at: " + DateTime.Now.ToString());

        }



        /// <summary>
        /// Starts a background refresh of roles and returns without waiting. Every role with a
        /// non-empty plasecName becomes a row of cn and name, with no nodeCount cap, and the rows
        /// then replace the Groups table.
        /// </summary>
        private void DoWork_Groups()
        {


            // Ejecutar el trabajo en segundo plano utilizando Task.Run para manejar las pausas asíncronas
            Task.Run(async () =>
            {




                while (true)
                {


                    try
                    {
                        HttpClientHandler clientHandler = new HttpClientHandler();
                        string result;
                        using (var client = new HttpClient(clientHandler))
                        {

                            // Requests the complete role list on every run; no filter is applied.
                            string url = "https://" + host + "/roles.xml";


                            // Codificar usuario y contraseña en Base64
                            var byteArray = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{AvigilonUsr}:{AvigilonPwd}"));
                            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", byteArray);

                            var response = client.GetAsync(url).Result;
                            result = response.Content.ReadAsStringAsync().Result;
                        }


                        string dn = "";
                        string cn = "";
                        string name = "";

                        XDocument xmlDoc = XDocument.Parse(result);

                        // Obtiene los elementos role
                        IEnumerable<XElement> roles = xmlDoc.Descendants("role");

                        // Crear DataTable
                        DataTable dataTable = new DataTable();
                        dataTable.Columns.Add("cn", typeof(string));
                        dataTable.Columns.Add("plasecName", typeof(string));


                        // Roles without plasecName are skipped without a log line, and all others
                        // are kept.
                        foreach (var role in roles)
                        {

                            // Extrae los valores de cada elemento role
                            dn = role.Element("dn")?.Value;
                            cn = ExtractValueFromDn(dn, "cn");
                            // The role cn comes from the role's own DN, the same way identity cn
                            // values are taken in DoWork.
                            name = role.Element("plasecName")?.Value;
                            // Log para debug
                            if (DebugApp == "True")
                            LogError(name);


                            // Verifica si los campos requeridos no están vacíos
                            if (!string.IsNullOrEmpty(name))
                            {

                                // Inserta el registro en la tabla
                                dataTable.Rows.Add(cn, name);
                            }
                        }



                        // Replaces Groups even when no roles were kept, which leaves the table
                        // empty.
                        BulkInsertData_Group(dataTable);





                        // Espera 60 segundos entre consultas
                        Thread.Sleep(60000);




                    }
                    catch (Exception ex)
                    {
                        // Log the exception
                        LogError("Error accessing the database: " + ex.Message);
                    }

                    // Single pass, including the 60-second pause.
                    break;




                }
            });



            // Logged when the task is queued, not when the refresh completes.
            LogError("Groups job executed successfully at: " + DateTime.Now.ToString());

        }

        /// <summary>
        /// Starts a background refresh of tokens and returns without waiting. Tokens that have an
        /// internal number and status 1 become rows of owner cn, internal number and status, and
        /// these rows replace the Token table.
        /// </summary>
        private void DoWork_tokens()
        {


            // Ejecutar el trabajo en segundo plano utilizando Task.Run para manejar las pausas asíncronas
            Task.Run(async () =>
            {



                while (true)
                {


                    try
                    {
                        HttpClientHandler clientHandler = new HttpClientHandler();
                        string result;
                        using (var client = new HttpClient(clientHandler))
                        {

                            string url = "https://" + host + "/identities/-1/tokens.xml";

                            // Codificar usuario y contraseña en Base64
                            var byteArray = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{AvigilonUsr}:{AvigilonPwd}"));
                            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", byteArray);

                            var response = client.GetAsync(url).Result;
                            result = response.Content.ReadAsStringAsync().Result;
                        }


                        string internalnumber = "";
                        string cn = "";
    
                        string status = "";
                      


                        XDocument xmlDoc = XDocument.Parse(result);

                        // Obtiene los elementos token
                        IEnumerable<XElement> tokens = xmlDoc.Descendants("token");

                        // Crear DataTable
                        DataTable dataTable = new DataTable();
                        dataTable.Columns.Add("cn", typeof(string));
                        dataTable.Columns.Add("plasecInternalnumber", typeof(string));
                        dataTable.Columns.Add("plasecTokenstatus", typeof(string));


                        foreach (var token in tokens)
                        {

                            // Iteramos y procesamos los elementos dn
                            string dnValue = token.Element("dn")?.Value;
                            // The owner cn is read from the second cn component of the token DN.
                            if (!string.IsNullOrEmpty(dnValue))
                            {
                                // For example, a DN "cn=T1, cn=U7,ou=X" gives "U7".
                                cn = ExtractSecondCnValue(dnValue);
                            }
                            // Extraemos el número interno y el estado
                            internalnumber = token.Element("plasecInternalnumber")?.Value;
                            // The status is parsed only for tokens that have an internal number. A
                            // missing or non-numeric status there throws and ends the run, so
                            // Token keeps its previous rows.
                            status = token.Element("plasecTokenstatus")?.Value;
                
                            // Verifica si los campos requeridos no están vacíos
                            if (!string.IsNullOrEmpty(internalnumber))
                            {
                                // Verifica si el estado es 1 antes de insertar el registro
                                if (int.Parse(status) == 1)
                                {
                                    // Inserta el registro en la tabla
                                    dataTable.Rows.Add(cn, internalnumber, status);
                                }
                            }
                        }



                        // Column order cn, internal number, status must match the Token table,
                        // since the bulk copy maps by position.
                        BulkInsertData_Tokens(dataTable);





                        // Espera 60 segundos entre consultas
                        Thread.Sleep(60000);




                    }
                    catch (Exception ex)
                    {
                        // Log the exception
                        LogError("Error accessing the database: " + ex.Message);
                    }

                    // Single pass, including the 60-second pause.
                    break;




                }
            });



            // Logged when the task is queued, not after the tokens are written.
            LogError("Tokens job executed successfully at: " + DateTime.Now.ToString());

        }

        /// <summary>
        /// Splits the DN on commas and counts parts whose trimmed text starts with "cn="
        /// (case-sensitive). It returns the text after the first '=' of the second such part. For
        /// example, "cn=A, cn=B,ou=C" gives "B", and a DN with fewer than two cn parts gives an
        /// empty string.
        /// </summary>
        private string ExtractSecondCnValue(string dn)
        {
            string[] dnParts = dn.Split(',');
            int cnCount = 0;

            foreach (string part in dnParts)
            {
                if (part.Trim().StartsWith("cn="))
                {
                    cnCount++;
                    if (cnCount == 2)
                    {
                        // Takes only the text between the first and second '='. Spaces after the
                        // value are not trimmed.
                        return part.Split('=')[1];
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Replaces the IDENTITIES contents with the given rows. The truncate and the bulk copy
        /// share one transaction, so on failure the rollback restores the previous rows. Column
        /// mappings are not set, so the DataTable column order must match the table's column order.
        /// An empty DataTable leaves the table empty.
        /// </summary>
        private void BulkInsertData_Identities(DataTable dataTable)
        {

            try
            {
                using (SqlConnection connection = new SqlConnection(stringCon))
                {
                    connection.Open();

                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // Limpiar la tabla de destino
                            SqlCommand clearTableCommand = new SqlCommand("TRUNCATE TABLE IDENTITIES", connection, transaction);
                            clearTableCommand.ExecuteNonQuery();

                            // Realizar la copia de datos utilizando SqlBulkCopy
                            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, transaction))
                            {
                                bulkCopy.DestinationTableName = "IDENTITIES";
                                // Rows go to the server in batches of 100. Because of the outer
                                // transaction, all batches still commit or roll back together.
                                bulkCopy.BatchSize = 100; // Tamaño del lote antes de realizar el bulk copy
                                // Allows up to 600 seconds for the whole copy before it fails.
                                bulkCopy.BulkCopyTimeout = 600; // Tiempo máximo de espera en segundos

                                bulkCopy.WriteToServer(dataTable);
                            }

                            // Commit happens only after every row is written. Readers in other
                            // transactions see either the old set or the new one.
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged and not rethrown, so the calling job goes on to
                            // its next step.
                            transaction.Rollback();
                            LogError("Error accessing the database: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log the exception
                LogError("Error accessing the database: " + ex.Message);
            }
        }

        /// <summary>
        /// Same truncate-then-bulk-copy pattern in one transaction as BulkInsertData_Identities,
        /// applied to the Token table. The columns map by position as cn, internal number and token
        /// status.
        /// </summary>
        private void BulkInsertData_Tokens(DataTable dataTable)
        {

            try
            {
                using (SqlConnection connection = new SqlConnection(stringCon))
                {
                    connection.Open();

                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // Limpiar la tabla de destino
                            SqlCommand clearTableCommand = new SqlCommand("TRUNCATE TABLE Token", connection, transaction);
                            clearTableCommand.ExecuteNonQuery();

                            // Realizar la copia de datos utilizando SqlBulkCopy
                            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, transaction))
                            {
                                bulkCopy.DestinationTableName = "Token";
                                bulkCopy.BatchSize = 100; // Tamaño del lote antes de realizar el bulk copy
                                bulkCopy.BulkCopyTimeout = 600; // Tiempo máximo de espera en segundos

                                // With an empty DataTable, the committed result is an empty Token
                                // table.
                                bulkCopy.WriteToServer(dataTable);
                            }

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            LogError("Error accessing the database: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log the exception
                LogError("Error accessing the database: " + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern for the Groups table, with columns cn then plasecName in that order.
        /// </summary>
        private void BulkInsertData_Group(DataTable dataTable)
        {

            try
            {
                using (SqlConnection connection = new SqlConnection(stringCon))
                {
                    connection.Open();

                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // Limpiar la tabla de destino
                            SqlCommand clearTableCommand = new SqlCommand("TRUNCATE TABLE Groups", connection, transaction);
                            clearTableCommand.ExecuteNonQuery();

                            // Realizar la copia de datos utilizando SqlBulkCopy
                            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, transaction))
                            {
                                bulkCopy.DestinationTableName = "Groups";
                                bulkCopy.BatchSize = 100; // Tamaño del lote antes de realizar el bulk copy
                                bulkCopy.BulkCopyTimeout = 600; // Tiempo máximo de espera en segundos

                                bulkCopy.WriteToServer(dataTable);
                            }

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            LogError("Error accessing the database: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log the exception
                LogError("Error accessing the database: " + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern for Identities_Groups, with columns identity cn then group cn. DoWork calls
        /// it right after the identities copy, each in a separate transaction.
        /// </summary>
        private void BulkInsertData_Identities_Group(DataTable dataTable)
        {

            try
            {
                using (SqlConnection connection = new SqlConnection(stringCon))
                {
                    connection.Open();

                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // Limpiar la tabla de destino
                            SqlCommand clearTableCommand = new SqlCommand("TRUNCATE TABLE Identities_Groups", connection, transaction);
                            clearTableCommand.ExecuteNonQuery();

                            // Realizar la copia de datos utilizando SqlBulkCopy
                            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, transaction))
                            {
                                bulkCopy.DestinationTableName = "Identities_Groups";
                                bulkCopy.BatchSize = 100; // Tamaño del lote antes de realizar el bulk copy
                                bulkCopy.BulkCopyTimeout = 600; // Tiempo máximo de espera en segundos

                                bulkCopy.WriteToServer(dataTable);
                            }

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            LogError("Error accessing the database: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log the exception
                LogError("Error accessing the database: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the SYNCUSERS stored procedure inside a transaction on a fresh connection. DoWork
        /// calls it after both identity tables have been replaced.
        /// </summary>
        private void SyncUsers()
        {

            try
            {
                using (SqlConnection connection = new SqlConnection(stringCon))
                {
                    connection.Open();

                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        try
                        {
                        // Nombre del procedimiento almacenado a ejecutar
                        string storedProcedure = "EXEC SYNCUSERS";

                            // Sent as command text with the default command timeout.
                            SqlCommand syncUsersCommand = new SqlCommand(storedProcedure, connection, transaction);
                            syncUsersCommand.ExecuteNonQuery();

                            // Logged before Commit. If Commit throws, the catch below adds an
                            // error line after this message.
                            LogError("The SyncUsers process was executed successfully");
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            LogError("Error accessing the database: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log the exception
                LogError("Error accessing the database: " + ex.Message);
            }
        }


        /// <summary>
        /// Returns the value of the first key= occurrence, matched without regard to case, up to
        /// the next comma or the end of the DN, trimmed. It returns an empty string when the key is
        /// absent. A null dn throws at IndexOf.
        /// </summary>
        public static string ExtractValueFromDn(string dn, string key)
        {
            int startIndex = dn.IndexOf(key + "=", StringComparison.OrdinalIgnoreCase);

            if (startIndex == -1)
            {
                return string.Empty; // Si no se encuentra la clave, devuelve una cadena vacía
            }

            // The comma search starts at the key, so commas earlier in the DN do not end the
            // value.
            int endIndex = dn.IndexOf(",", startIndex);

            if (endIndex == -1)
            {
                endIndex = dn.Length;
            }

            // Skips the key and the '=' sign. For "cn=Ann Lee,ou=People" with key "cn", the start
            // is 0 and the comma is at 10, so Substring(3, 7) gives "Ann Lee".
            string extractedValue = dn.Substring(startIndex + key.Length + 1, endIndex - (startIndex + key.Length + 1)).Trim();

            return extractedValue;
        }




        public Task StopAsync(CancellationToken cancellationToken)
        {
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }



        /// <summary>
        /// Appends one timestamped line prefixed "[Info]" for every message, errors included. The
        /// file is opened and closed on each call.
        /// </summary>
        public void LogError(string errorMessage)
        {
            try
            {
                // Sincroniza el acceso para evitar conflictos con múltiples hilos
                lock (logLock)
                {
                    // The static lock serialises writers from all the job tasks within this
                    // process, so lines are never interleaved.
                    using (StreamWriter sw = new StreamWriter(logFilePath, true))
                    {
                        // DateTime.Now gives local time, formatted with the current culture.
                        string logMessage = $@"[Info] {DateTime.Now}: {errorMessage}";
                        sw.WriteLine(logMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure to write, such as a null path or a locked file, is sent to the
                // injected logger instead of being thrown.
                _logger.LogError("Error to write LogService File: " + ex.Message);
            }
        }


        /// <summary>
        /// Reverses machine-scope Windows DPAPI protection with no extra entropy, then decodes the
        /// result as UTF-8. Bad Base64 or data protected on another machine throws, and the
        /// exception propagates to the caller.
        /// </summary>
        public static string DecryptString(string encryptedInput)
        {
            byte[] dataBytes = Convert.FromBase64String(encryptedInput);
            byte[] unprotectedBytes = ProtectedData.Unprotect(dataBytes, null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(unprotectedBytes);
        }

        // Function to update the connection string based on the 'Trusted_Connection' option
        private void UpdateConnectionString()
        {
            // With Windows authentication the service account's identity is used, and SqlUsr and
            // SqlPwd are ignored.
            if (Trusted_Connection)
            {
                stringCon = $@"Data Source={SqlServer};Initial Catalog={SqlDatabase};Trusted_Connection=True;";
            }
            else
            {
                // Values are inserted as they are, so a password containing ';' changes how the
                // connection string is read.
                stringCon = $@"Data Source={SqlServer};Initial Catalog={SqlDatabase};User ID={SqlUsr};Password={SqlPwd};";
            }
        }

        // Function to validate the license
        private bool ValidateLicense(string licenseData, string licenseSignature, string publicKey)
        {
            // Validate that license signature and public key are provided
            if (string.IsNullOrEmpty(licenseSignature) || string.IsNullOrEmpty(publicKey))
            {
                // Checked first, so a missing signature or key returns false without touching the
                // crypto classes.
                LogError("License signature or public key is missing.");
                return false;
            }

            try
            {
                // Validate license logic here
                byte[] licenseBytes = Encoding.UTF8.GetBytes(licenseData);
                // Signature and public key are expected as Base64 text. Invalid Base64 throws
                // FormatException, which the catch turns into false.
                byte[] signatureBytes = Convert.FromBase64String(licenseSignature);
                byte[] publicKeyBytes = Convert.FromBase64String(publicKey);

                using (RSA rsa = RSA.Create())
                {
                    // Expects DER-encoded SubjectPublicKeyInfo bytes, that is, the Base64 body of
                    // a PEM public key without its header lines.
                    rsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out _);
                    var rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsa);
                    // Verification uses PKCS#1 v1.5 padding over a SHA-256 digest, so the license
                    // must have been signed the same way.
                    rsaDeformatter.SetHashAlgorithm("SHA256");

                    using (SHA256 sha256 = SHA256.Create())
                    {
                        // The digest is taken over the UTF-8 bytes of the license text exactly as
                        // read from configuration.
                        byte[] hash = sha256.ComputeHash(licenseBytes);
                        // Returns false on a mismatch. Exceptions from a malformed key or
                        // signature are logged and also give false.
                        return rsaDeformatter.VerifySignature(hash, signatureBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("License validation failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the user cap from the last four characters of the license data. For example,
        /// "...0025" gives 25, while "...abcd", "...0000", "...-005" and any text shorter than four
        /// characters give 12.
        /// </summary>
        private int GetNodeCountFromLicense(string licenseData)
        {
            string lastFourCharacters = licenseData.Length >= 4
                ? licenseData[^4..]  // Últimos cuatro caracteres de la licencia
                : "0";  // Si la longitud es menor a 4, usar un valor predeterminado

            // int.TryParse also accepts a leading sign or surrounding spaces, so four characters
            // such as " 7" plus two spaces still parse as 7.
            if (int.TryParse(lastFourCharacters, out int validUsers))
            {
                return validUsers > 0 ? validUsers : 12;  // Si el valor no es positivo, se usa 12
            }

            return 12;  // Valor por defecto si no se puede convertir
            }



        /// <summary>
        /// Strips trailing 'Z' characters and parses exactly 14 digits in yyyyMMddHHmmss form with
        /// the invariant culture. For example, "20000101000000Z" gives 2000-01-01 00:00:00. The
        /// result has Kind Unspecified, and a null argument throws at TrimEnd.
        /// </summary>
        public static DateTime ConvertToDateTime(string utcDateString)
        {
            // Eliminar la 'Z' final si está presente
            utcDateString = utcDateString.TrimEnd('Z');

            // Especificar el formato de entrada esperado, incluyendo los segundos
            string format = "yyyyMMddHHmmss";

            // Analizar la cadena al formato deseado DateTime
            if (DateTime.TryParseExact(utcDateString, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTime))
            {
                    // Any other shape, such as fractional seconds or a time-zone offset, fails the
                    // exact parse and falls to DateTime.MinValue.
                    return dateTime;
            }
            else
            {
                // Manejar el caso en que no se pueda convertir
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Formats to the second and appends "Z" without converting to UTC, so the value keeps
        /// whatever clock it was stored in. Output from this method round-trips through
        /// ConvertToDateTime.
        /// </summary>
        public static string ConvertToString(DateTime dateTime)
        {
            // Convertir el DateTime a una cadena en formato yyyyMMddHHmmssZ
            string utcDateString = dateTime.ToString("yyyyMMddHHmmss") + "Z";

            return utcDateString;
        }

        /// <summary>
        /// Newest modifyTimestamp in Identities, or 2000-01-01 when the table is empty or the query
        /// fails. That default equals the empty-DataTable value in
        /// GetMaxModifyTimestampFromDataTable.
        /// </summary>
        public DateTime GetMaxModifyTimestamp()
        {

            DateTime maxModifyTimestamp = new DateTime(2000, 1, 1);
            // ISNULL turns the NULL from an empty table into the 2000-01-01 date, so the reader
            // below normally gets a value.
            string query = "SELECT ISNULL(MAX(modifyTimestamp), '2000-01-01') FROM [Identities];";
            

            try
            {
                using (SqlConnection connection = new SqlConnection(stringCon))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        object result = command.ExecuteScalar();
                        // The null and DBNull guards keep the 2000-01-01 default if no value comes
                        // back.
                        if (result != null && result != DBNull.Value)
                        {
                            maxModifyTimestamp = Convert.ToDateTime(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Error accessing the database: " + ex.Message);
            }
            // Also reached after a logged failure, in which case diff queries from 2000-01-01.
            return maxModifyTimestamp;
        }

        /// <summary>
        /// Maximum of the DateTime column over all rows, or 2000-01-01 for an empty table. Rows
        /// with unparseable timestamps hold DateTime.MinValue and so never win.
        /// </summary>
        public static DateTime GetMaxModifyTimestampFromDataTable(DataTable dataTable)
        {
            if (dataTable.Rows.Count == 0)
            {

                return new DateTime(2000, 1, 1); // Define un valor por defecto si no hay filas
            }

            return dataTable.AsEnumerable()
                .Max(row => row.Field<DateTime>("modifyTimestamp"));
        }



    }
}
