/*
 * Copies validated lab requests and their PDF reports from a SQL Server database into a companion
 * database whose name adds "_PDFS". Main reads settings from appsettings.json, finds the folder of
 * the source database's data file, creates the companion database there with two tables, and makes
 * sure l_requests has a pdfExported flag. It then logs in to a web application over HTTP and keeps
 * the session cookie. For each validated, unexported request it downloads a PDF, stores the bytes
 * and the patient details, and sets the flag. One SqlConnectionStringBuilder is repointed from the
 * source database to master and then to the new database, so those steps must keep that order.
 */
using Microsoft.Extensions.Configuration;
using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

class Program
{
    /// <summary>
    /// Runs the whole export in one pass. After the settings check, any exception ends the run and
    /// only its message is printed. Rows already stored and flagged stay that way, so a later run
    /// picks up only what is left.
    /// </summary>
    static async Task Main(string[] args)
    {
        // AddJsonFile without an optional flag makes the file required, so a missing
        // appsettings.json makes Build throw. That happens before the try block below, so it is
        // not caught there.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json")
            .Build();

        // A colon in a key reads a nested section, so "Credentials:Username" comes from
        // {"Credentials": {"Username": ...}} in the JSON.
        string baseUrl = configuration["Endpoint"];
        string username = configuration["Credentials:Username"];
        string password = configuration["Credentials:Password"];
        string dbConnectionString = configuration["Database:ConnectionString"];
        // Sent as a third form field with the login post, next to the user name and password.
        string passScore = "100";

        // All four settings are required, and an empty string counts the same as a missing key.
        if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(username) ||
            string.IsNullOrEmpty(password) || string.IsNullOrEmpty(dbConnectionString))
        {
            Console.WriteLine("Please configure the endpoint, username, password, and database connection string in appsettings.json.");
            return;
        }

        try
        {
            // The builder is parsed from the configured string and then changed in place twice, so
            // originalDbName must be read before InitialCatalog is reassigned.
            var builder = new SqlConnectionStringBuilder(dbConnectionString);
            string originalDbName = builder.InitialCatalog;
            string newDbName = originalDbName + "_PDFS";

            // type = 0 keeps only data files and leaves out log files. If the database has several
            // data files, ExecuteScalar takes the first row returned. If DB_ID finds no such
            // database, there are no rows and the result is null.
            string sourceFileQuery = @"
                SELECT physical_name 
                FROM sys.master_files 
                WHERE database_id = DB_ID(@DbName) AND type = 0;";
            string sourceFilePath;

            using (SqlConnection sourceConnection = new SqlConnection(builder.ToString()))
            {
                await sourceConnection.OpenAsync();
                using (SqlCommand sourceFileCommand = new SqlCommand(sourceFileQuery, sourceConnection))
                {
                    sourceFileCommand.Parameters.AddWithValue("@DbName", originalDbName);
                    sourceFilePath = (string)await sourceFileCommand.ExecuteScalarAsync();
                }
            }

            // Null means the source database's data file could not be found, so there is no folder
            // to place the new files in, and the run stops.
            if (sourceFilePath == null)
            {
                Console.WriteLine($"Could not determine the file path for the database '{originalDbName}'.");
                return;
            }

            // The new files go in the same server folder as the source data file. For example,
            // source file D:\Data\Lab.mdf with catalog Lab gives D:\Data\Lab_PDFS.mdf and
            // D:\Data\Lab_PDFS_log.ldf. The path is the server's and is only handled as a string
            // here.
            string newMdfPath = Path.Combine(Path.GetDirectoryName(sourceFilePath), newDbName + ".mdf");
            string newLdfPath = Path.Combine(Path.GetDirectoryName(sourceFilePath), newDbName + "_log.ldf");

            // CREATE DATABASE is run from master, because the target database does not exist yet.
            builder.InitialCatalog = "master";
            using (SqlConnection masterConnection = new SqlConnection(builder.ToString()))
            {
                await masterConnection.OpenAsync();
                // Names and paths can't be passed as parameters in CREATE DATABASE, so they are
                // escaped by hand. Inside brackets a ] is doubled, so a]b becomes a]]b. Inside
                // quoted literals a ' is doubled, so O'Lab becomes O''Lab.
                string quotedDbName = newDbName.Replace("]", "]]");
                string literalDbName = newDbName.Replace("'", "''");
                string literalMdfPath = newMdfPath.Replace("'", "''");
                string literalLdfPath = newLdfPath.Replace("'", "''");
                // IF NOT EXISTS makes reruns harmless: an existing database is left as it is, and
                // its recovery model is changed only when it is first created.
                string createDbQuery = $@"
                    IF NOT EXISTS (SELECT name FROM sys.databases WHERE name = '{literalDbName}')
                    BEGIN
                        CREATE DATABASE [{quotedDbName}]
                        ON (NAME = N'{literalDbName}', FILENAME = N'{literalMdfPath}')
                        LOG ON (NAME = N'{literalDbName}_log', FILENAME = N'{literalLdfPath}')
                        ALTER DATABASE [{quotedDbName}] SET RECOVERY SIMPLE;
                    END;";

                using (SqlCommand createDbCommand = new SqlCommand(createDbQuery, masterConnection))
                {
                    await createDbCommand.ExecuteNonQueryAsync();
                    // The message cannot tell whether the database was just created or already
                    // there.
                    Console.WriteLine($"Database {newDbName} created or already exists.");
                }
            }

            // From here the builder points at the new database. The source is reached again
            // through the untouched dbConnectionString.
            builder.InitialCatalog = newDbName;
            string newDbConnectionString = builder.ToString();

            using (SqlConnection newDbConnection = new SqlConnection(newDbConnectionString))
            {
                await newDbConnection.OpenAsync();
                // ExportedRequests.Id holds the source request id rather than an identity, so each
                // request can have at most one exported row. PdfFiles.Id is an identity whose
                // value is read back after each insert. Each table is created only if it is
                // missing.
                string createTableQuery = @"
                    IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'ExportedRequests')
                    BEGIN
                        CREATE TABLE ExportedRequests (
                            Id INT PRIMARY KEY,
                            ReceptionNoteID INT,
                            LastName NVARCHAR(255),
                            FirstName NVARCHAR(255),
                            BirthDate DATETIME,
                            Sex BIT,
                            ContractName NVARCHAR(255),
                            RequestDate DATETIME,
                            PdfFileId INT,
                            InsertedDate DATETIME DEFAULT GETDATE()
                        );
                    END;
                    IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'PdfFiles')
                    BEGIN
                        CREATE TABLE PdfFiles (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            FileName NVARCHAR(255),
                            FileContent VARBINARY(MAX),
                            InsertedDate DATETIME DEFAULT GETDATE()
                        );
                    END;";

                using (SqlCommand createTableCommand = new SqlCommand(createTableQuery, newDbConnection))
                {
                    await createTableCommand.ExecuteNonQueryAsync();
                    Console.WriteLine("Tables created in the new database.");
                }

                // This reader stays open on the source connection for the whole loop, so that
                // connection can't run other commands meanwhile; the export rows below are written
                // through newDbConnection.
                using (SqlConnection originalConnection = new SqlConnection(dbConnectionString))
                {
                    // This connection uses the original, unmodified connection string, so it opens
                    // the source database.
                    await originalConnection.OpenAsync();
                    Console.WriteLine($"Connected to database: {originalConnection.Database}");

                    string columnExistsQuery = @"SELECT COUNT(*) 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_NAME = 'l_requests' AND COLUMN_NAME = 'pdfExported';";
                    using (var columnCheckCommand = new SqlCommand(columnExistsQuery, originalConnection))
                    {
                        // The column lookup matches on table name only, with any schema. COUNT(*)
                        // comes back as an int, so the cast is exact.
                        bool columnExists = (int)await columnCheckCommand.ExecuteScalarAsync() > 0;
                        if (!columnExists)
                        {
                            Console.WriteLine("Adding 'pdfExported' column to 'l_requests' table.");
                            // Because the new column is NOT NULL with DEFAULT 0, existing rows are
                            // filled with 0. On the first run every validated request therefore
                            // counts as unexported.
                            string addColumnQuery = @"ALTER TABLE l_requests 
                            ADD pdfExported BIT NOT NULL DEFAULT 0;";
                            using (var addColumnCommand = new SqlCommand(addColumnQuery, originalConnection))
                            {
                                await addColumnCommand.ExecuteNonQueryAsync();
                                Console.WriteLine("'pdfExported' column added successfully.");
                            }
                        }
                        else
                        {
                            Console.WriteLine("'pdfExported' column already exists in 'l_requests' table.");
                        }
                    }

                    // Only requests flagged validated, not flagged not-validated, and not yet
                    // exported are read. Because the joins are LEFT, a request with several
                    // reception notes comes back once per note. Each of those rows goes through
                    // the delete-and-insert below, which keeps one stored copy per request id.
                    string query = @"
                        SELECT lr.id, rn.id AS ReceptionNoteID, p.LastName, p.FirstName, 
                               p.BirthDate, p.sex, ctr.name AS contractName, rn.requestDate
                        FROM l_requests lr
                        LEFT JOIN r_Reception_notes rn ON rn.requestid = lr.id
                        LEFT JOIN patients p ON p.id = lr.patientid
                        LEFT JOIN n_contracts ctr ON ctr.id = rn.contractid
                        WHERE lr.byesvalidated = 1 AND lr.bnotvalidated = 0 AND lr.pdfExported = 0
                        order by lr.id;";

                    Console.WriteLine("Executing: " + query);

                    using (var command = new SqlCommand(query, originalConnection))
                    {
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // With UseCookies on, cookies set by the login response are sent with
                            // every later request, which carries the logged-in session to the PDF
                            // downloads.
                            var handler = new HttpClientHandler
                            {
                                AllowAutoRedirect = true,
                                UseCookies = true
                            };

                            using (var client = new HttpClient(handler))
                            {
                                client.BaseAddress = new Uri(baseUrl);

                                var loginData = new FormUrlEncodedContent(new[]{
                                    new KeyValuePair<string, string>("userName", username),
                                    new KeyValuePair<string, string>("pass", password),
                                    new KeyValuePair<string, string>("passScore", passScore)
                                });

                                var loginResponse = await client.PostAsync("default.asp", loginData);
                                // Only the HTTP status is checked here. Returning inside the using
                                // blocks still disposes the client, reader and connections.
                                if (!loginResponse.IsSuccessStatusCode)
                                {
                                    Console.WriteLine("Login failed. Please check your credentials.");
                                    return;
                                }
                                Console.WriteLine("Login successful to: " + baseUrl);

                                // Counts PDFs that were stored. It is read before it is
                                // incremented, which drives the validation check further down.
                                int insertCount = 0;
                                while (await reader.ReadAsync())
                                {
                                    // The ordinals follow the SELECT list. Every column except
                                    // lr.id can be null because of the LEFT JOINs, so each one is
                                    // checked before it is read.
                                    int requestId = reader.GetInt32(0);
                                    int? receptionNoteId = reader.IsDBNull(1) ? null : reader.GetInt32(1);
                                    string lastName = reader.IsDBNull(2) ? null : reader.GetString(2);
                                    string firstName = reader.IsDBNull(3) ? null : reader.GetString(3);
                                    DateTime? birthDate = reader.IsDBNull(4) ? null : reader.GetDateTime(4);
                                    bool? sex = reader.IsDBNull(5) ? null : reader.GetBoolean(5);
                                    string contractName = reader.IsDBNull(6) ? null : reader.GetString(6);
                                    DateTime? requestDate = reader.IsDBNull(7) ? null : reader.GetDateTime(7);

                                    // requestId is an int, so it goes into the query string
                                    // without escaping.
                                    string pdfUrl = $"Laboratory/Reports/buletinAnalize_2010.asp?RequestID={requestId}&bPrint=true&strFormat=PDF&conversionDelay=1&saveToDisk=1";
                                    var pdfResponse = await client.GetAsync(pdfUrl);

                                    // A 2xx response carries the PDF itself. A 302 (Found) is
                                    // followed by hand through its Location header. Any other
                                    // status is only logged, and the request stays unflagged.
                                    if (pdfResponse.StatusCode == System.Net.HttpStatusCode.Found || pdfResponse.IsSuccessStatusCode)
                                    {
                                        byte[] pdfBytes = null;
                                        string pdfFileName = $"Report_{requestId}.pdf";

                                        if (pdfResponse.IsSuccessStatusCode)
                                        {
                                            pdfBytes = await pdfResponse.Content.ReadAsByteArrayAsync();
                                        }

                                        if (pdfResponse.StatusCode == System.Net.HttpStatusCode.Found)
                                        {
                                            // A relative Location is resolved against BaseAddress
                                            // by GetAsync, and the session cookies still apply.
                                            var redirectUrl = pdfResponse.Headers.Location.ToString();
                                            var redirectedPdfResponse = await client.GetAsync(redirectUrl);
                                            if (redirectedPdfResponse.IsSuccessStatusCode)
                                            {
                                                pdfBytes = await redirectedPdfResponse.Content.ReadAsByteArrayAsync();
                                            }
                                            else
                                            {
                                                Console.WriteLine($"Failed to download PDF for RequestID {requestId}. Status Code: {redirectedPdfResponse.StatusCode}");
                                            }
                                        }

                                        // pdfBytes stays null only when the redirected download
                                        // failed. In that case nothing is written and the flag is
                                        // not set, so a later run tries this request again.
                                        if (pdfBytes != null)
                                        {
                                            // The PDF row must be deleted first, because its id is
                                            // looked up through the ExportedRequests row; deleting
                                            // the request first would lose that link and leave the
                                            // old PDF behind. Together the two deletes let a request
                                            // whose pdfExported was reset replace its earlier copy.
                                            string deleteRequestQuery = "DELETE FROM ExportedRequests WHERE Id = @Id;";
                                            string deletePdfQuery = "DELETE FROM PdfFiles WHERE Id = (SELECT PdfFileId FROM ExportedRequests WHERE Id = @Id);";

                                            using (var deletePdfCommand = new SqlCommand(deletePdfQuery, newDbConnection))
                                            {
                                                deletePdfCommand.Parameters.AddWithValue("@Id", requestId);
                                                await deletePdfCommand.ExecuteNonQueryAsync();
                                            }

                                            using (var deleteRequestCommand = new SqlCommand(deleteRequestQuery, newDbConnection))
                                            {
                                                deleteRequestCommand.Parameters.AddWithValue("@Id", requestId);
                                                await deleteRequestCommand.ExecuteNonQueryAsync();
                                            }

                                            // OUTPUT INSERTED.Id returns the new identity value as
                                            // a single scalar. It is then stored as the request's
                                            // PdfFileId, which links the two rows.
                                            string insertPdfQuery = "INSERT INTO PdfFiles (FileName, FileContent) OUTPUT INSERTED.Id VALUES (@FileName, @FileContent);";
                                            int pdfFileId;

                                            using (var insertPdfCommand = new SqlCommand(insertPdfQuery, newDbConnection))
                                            {
                                                insertPdfCommand.Parameters.AddWithValue("@FileName", pdfFileName);
                                                insertPdfCommand.Parameters.AddWithValue("@FileContent", pdfBytes);
                                                pdfFileId = (int)await insertPdfCommand.ExecuteScalarAsync();
                                            }

                                            string insertRequestQuery = @"
                INSERT INTO ExportedRequests (Id, ReceptionNoteID, LastName, FirstName, BirthDate, Sex, ContractName, RequestDate, PdfFileId)
                VALUES (@Id, @ReceptionNoteID, @LastName, @FirstName, @BirthDate, @Sex, @ContractName, @RequestDate, @PdfFileId);";

                                            using (var insertRequestCommand = new SqlCommand(insertRequestQuery, newDbConnection))
                                            {
                                                insertRequestCommand.Parameters.AddWithValue("@Id", requestId);
                                                // A parameter whose Value is null is not sent to the
                                                // server at all, so each nullable field is turned
                                                // into DBNull.Value to store a SQL NULL.
                                                insertRequestCommand.Parameters.AddWithValue("@ReceptionNoteID", (object)receptionNoteId ?? DBNull.Value);
                                                insertRequestCommand.Parameters.AddWithValue("@LastName", (object)lastName ?? DBNull.Value);
                                                insertRequestCommand.Parameters.AddWithValue("@FirstName", (object)firstName ?? DBNull.Value);
                                                insertRequestCommand.Parameters.AddWithValue("@BirthDate", (object)birthDate ?? DBNull.Value);
                                                insertRequestCommand.Parameters.AddWithValue("@Sex", (object)sex ?? DBNull.Value);
                                                insertRequestCommand.Parameters.AddWithValue("@ContractName", (object)contractName ?? DBNull.Value);
                                                insertRequestCommand.Parameters.AddWithValue("@RequestDate", (object)requestDate ?? DBNull.Value);
                                                insertRequestCommand.Parameters.AddWithValue("@PdfFileId", pdfFileId);
                                                await insertRequestCommand.ExecuteNonQueryAsync();
                                            }

                                            // The flag keeps a later run from exporting the request
                                            // again. The reader holds originalConnection, so the
                                            // update goes through a connection of its own.
                                            using (var exportedConnection = new SqlConnection(dbConnectionString))
                                            using (var markExportedCommand = new SqlCommand("UPDATE l_requests SET pdfExported = 1 WHERE id = @Id;", exportedConnection))
                                            {
                                                await exportedConnection.OpenAsync();
                                                markExportedCommand.Parameters.AddWithValue("@Id", requestId);
                                                await markExportedCommand.ExecuteNonQueryAsync();
                                            }

                                            // If the run stops between the inserts above and the
                                            // flag update, the request stays unflagged. The next
                                            // run then deletes and replaces its stored copy
                                            // instead of adding a second one.
                                            Console.WriteLine($"PDF for RequestID {requestId} processed and stored.");

                                            // The check runs before insertCount is incremented, so
                                            // it fires after the 1st, 101st, 201st and later
                                            // stored PDFs. For example, on the 101st PDF
                                            // insertCount is still 100, and 100 % 100 == 0.
                                            if (insertCount % 100 == 0)
                                            {
                                                Console.WriteLine("Performing validation download...");
                                                // TOP 1 without ORDER BY returns whichever row the
                                                // server picks, so the saved file is not necessarily
                                                // the PDF just stored.
                                                string validationQuery = "SELECT TOP 1 FileContent FROM PdfFiles;";
                                                using (var validationCommand = new SqlCommand(validationQuery, newDbConnection))
                                                using (var pdfReader = await validationCommand.ExecuteReaderAsync())
                                                {
                                                    // The using block closes this reader before
                                                    // newDbConnection runs the next row's commands.
                                                    if (await pdfReader.ReadAsync())
                                                    {
                                                        byte[] validationContent = (byte[])pdfReader["FileContent"];
                                                        string validationFilePath = "Validation_Download.pdf";
                                                        // The file goes to a path relative to the working
                                                        // directory and is overwritten on each check.
                                                        await File.WriteAllBytesAsync(validationFilePath, validationContent);
                                                        Console.WriteLine($"Validation PDF downloaded and saved as {validationFilePath}");
                                                    }
                                                }
                                            }

                                            insertCount++;
                                        }
                                    }
                                    else
                                    {
                                        // The logged address is the base address and the relative
                                        // path joined as plain strings.
                                        Console.WriteLine("Error calling:\n" + client.BaseAddress + pdfUrl + "\n" + pdfResponse.ReasonPhrase);
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }
        catch (Exception ex)
        {
            // Only the message is printed, without a stack trace, and the program then ends
            // normally.
            Console.WriteLine("An error occurred: " + ex.Message);
        }
    }
}
