/*
 * Reads a JSON array of objects and writes them as rows of a single ChatMessages table in a newly
 * created Access database file, in ACCDB or MDB format. Main checks the three arguments and the
 * JSON, then hands the records to ExportToAccessDb. ExportToAccessDb tries OLE DB providers in
 * turn, creating the empty file through the ADOX.Catalog COM object in CreateDatabaseWithADOX,
 * until one produces a non-empty file. It then reopens that file with the working provider, builds
 * text columns from ExtractHeaders and inserts every record with positional parameters. Success is
 * signalled on stdout by a marker line and exit code 0; progress and warnings go to stderr.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Data.OleDb;

namespace CyriLin;

internal class Program
{
    /// <summary>
    /// Tried newest first, and the loop stops at the first provider whose create step yields a
    /// non-empty file, so this order decides which engine is used when several are installed.
    /// </summary>
    private static readonly string[] AceProviders = new[]
    {
        "Microsoft.ACE.OLEDB.16.0",
        "Microsoft.ACE.OLEDB.15.0",
        "Microsoft.ACE.OLEDB.14.0",
        "Microsoft.ACE.OLEDB.12.0",
    };

    /// <summary>
    /// Returns 0 only after the export finishes without throwing; every other path writes a line
    /// starting "ERROR:" to stdout and returns 1. Any exception, including JSON parse errors, lands
    /// in the catch below.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length < 3)
            {
                Console.WriteLine("ERROR: Usage: CyriLin <json_file_path> <dest_path> <format: ACCDB|MDB>");
                return 1;
            }

            string jsonFilePath = args[0];
            string destPath = args[1];
            // Upper-cased so that "accdb" or "Mdb" also pass the format check.
            string format = args[2].ToUpper();

            if (!File.Exists(jsonFilePath))
            {
                Console.WriteLine("ERROR: JSON file not found: " + jsonFilePath);
                return 1;
            }

            string jsonContent = File.ReadAllText(jsonFilePath);
            if (string.IsNullOrWhiteSpace(jsonContent))
            {
                Console.WriteLine("ERROR: JSON file is empty");
                return 1;
            }

            // Each array element must be a JSON object, and its values are later stored through
            // ToString. A JSON literal null deserializes to null, which the next check rejects.
            List<Dictionary<string, object>>? records =
                JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonContent);

            if (records == null || records.Count == 0)
            {
                Console.WriteLine("ERROR: No records to process");
                return 1;
            }

            if (format == "ACCDB" || format == "MDB")
            {
                ExportToAccessDb(records, destPath, format);
            }
            else
            {
                Console.WriteLine("ERROR: Unsupported format: " + format);
                return 1;
            }

            // Flushed at once for a caller reading stdout; it is printed only after
            // ExportToAccessDb returned normally.
            Console.WriteLine("__BRIDGE_SUCCESS__");
            Console.Out.Flush();
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERROR: " + ex.Message);
            Console.Error.WriteLine("Details: " + ex.ToString());
            return 1;
        }
    }

    /// <summary>
    /// Builds destPath from scratch and loads every record into one table. On a failure after the
    /// file exists, it deletes the partial file and throws.
    /// </summary>
    private static void ExportToAccessDb(
        List<Dictionary<string, object>> records,
        string destPath,
        string format)
    {
        // Delete existing file
        if (File.Exists(destPath))
        {
            // Deletion errors are swallowed; a locked file then shows up as a failure of the
            // create step instead.
            try { File.Delete(destPath); } catch { }
        }

        // Determine available provider and create database using ADOX.Catalog
        string? providerUsed = null;
        Exception? lastProviderError = null;

        // Build the list of providers to attempt
        var providersToTry = new List<string>();
        // For MDB, the Jet 4.0 provider is tried ahead of the ACE list, while ACCDB goes straight
        // to ACE.
        if (format == "MDB")
            providersToTry.Add("Microsoft.Jet.OLEDB.4.0");
        providersToTry.AddRange(AceProviders);

        foreach (string provider in providersToTry)
        {
            try
            {
                // Build connection string for ADOX
                string adoxConn;
                // Engine Type 5 selects the Jet 4 file format used by MDB and 6 the ACCDB format.
                // An MDB request through an ACE provider therefore still asks for type 5.
                if (provider.Contains("Jet"))
                {
                    adoxConn = $"Provider={provider};Data Source={destPath};Jet OLEDB:Engine Type=5;";
                }
                else if (format == "MDB")
                {
                    adoxConn = $"Provider={provider};Data Source={destPath};Jet OLEDB:Engine Type=5;";
                }
                else
                {
                    adoxConn = $"Provider={provider};Data Source={destPath};Jet OLEDB:Engine Type=6;";
                }

                CreateDatabaseWithADOX(destPath, adoxConn);

                // Verify file was created
                if (!File.Exists(destPath) || new FileInfo(destPath).Length == 0)
                {
                    // A missing or zero-length file also counts as failure, so the loop moves on
                    // to the next provider.
                    throw new Exception("Database file was not created");
                }

                providerUsed = provider;
                Console.Error.WriteLine("INFO: Using provider: " + provider);
                break;
            }
            catch (Exception ex)
            {
                // Only the last error is kept for the final message; earlier ones appear only in
                // the WARN lines.
                lastProviderError = ex;
                // Clean up failed file
                if (File.Exists(destPath))
                {
                    try { File.Delete(destPath); } catch { }
                }
                Console.Error.WriteLine("WARN: Provider '" + provider + "' failed: " + ex.Message);
            }
        }

        if (providerUsed == null)
        {
            // Uses the inner exception's message when there is one, otherwise the outer message.
            string errorMsg = "No compatible Microsoft Access Database Engine (OLEDB) provider found on this system.\n"
                + "Last error: " + (lastProviderError?.InnerException?.Message ?? lastProviderError?.Message)
                + "\n\nPlease install the Microsoft Access Database Engine (64-bit) from:\n"
                + "https://www.microsoft.com/en-us/download/details.aspx?id=54920\n\n"
                + "IMPORTANT: You must install the same bitness (64-bit) as this application.\n"
                + "If you have 32-bit Microsoft Office installed, you may need to use the\n"
                + "/quiet /passive command-line switches to force-install the 64-bit engine.";
            throw new Exception(errorMsg);
        }

        // Now connect and create tables / insert data
        string connStr = $"Provider={providerUsed};Data Source={destPath};";

        try
        {
            // The engine type is needed only when creating the file, so this connection string
            // names just the provider and path.
            using var conn = new OleDbConnection(connStr);
            conn.Open();

            // Extract valid column headers
            List<string> headers = ExtractHeaders(records);
            // Happens when every key is empty, is "id", or consists only of characters that
            // SanitizeColumnName strips, e.g. records like {"id":1,"@#":2}.
            if (headers.Count == 0)
                throw new Exception("No valid columns found in the data");

            // Create table
            string colDefs = string.Join(", ", headers.Select(h => $"[{h}] LONGTEXT"));
            // row_id is an auto-number key, and every data column is LONGTEXT, so all values are
            // stored as text. Brackets quote the names, which after sanitizing hold only letters,
            // digits and underscores.
            string createSql = $"CREATE TABLE ChatMessages ([row_id] COUNTER PRIMARY KEY, {colDefs})";
            using (var cmd = new OleDbCommand(createSql, conn))
            {
                cmd.ExecuteNonQuery();
            }

            // Insert records
            string placeholders = string.Join(", ", headers.Select(_ => "?"));
            // One statement is reused for all records. OLE DB binds "?" placeholders by position,
            // so parameters must be added in the same order as headers.
            string insertSql = $"INSERT INTO ChatMessages ([{string.Join("], [", headers)}]) VALUES ({placeholders})";
            using (var cmd = new OleDbCommand(insertSql, conn))
            {
                int inserted = 0;
                foreach (var record in records)
                {
                    // Cleared for each record so every row supplies exactly headers.Count
                    // parameters.
                    cmd.Parameters.Clear();
                    foreach (var header in headers)
                    {
                        // Keys are matched by their sanitized form, ignoring case, so "User Name"
                        // fills column UserName. If two keys sanitize alike, the first in the
                        // record's key order wins.
                        string? matchingKey = record.Keys
                            .FirstOrDefault(k => SanitizeColumnName(k).Equals(header, StringComparison.OrdinalIgnoreCase));
                        object? val = matchingKey != null && record.ContainsKey(matchingKey)
                            ? record[matchingKey]
                            : null;
                        // A missing key and a JSON null both become an empty string rather than a
                        // database NULL.
                        string strVal = val?.ToString() ?? "";
                        // Long values are cut to 65,000 characters; a 70,000-character message
                        // keeps only its first 65,000.
                        if (strVal.Length > 65000)
                            strVal = strVal.Substring(0, 65000);
                        cmd.Parameters.Add(new OleDbParameter("?", strVal));
                    }
                    cmd.ExecuteNonQuery();
                    inserted++;
                }
                Console.Error.WriteLine($"INFO: Inserted {inserted} records into ChatMessages table");
            }
        }
        catch (Exception ex)
        {
            // Clean up on failure
            if (File.Exists(destPath))
            {
                try { File.Delete(destPath); } catch { }
            }
            // The inner exception's type and stack trace are not kept; only its message text
            // reaches Main.
            throw new Exception("Failed to write data to " + format + " database: " + ex.Message);
        }
    }

    /// <summary>
    /// Create a database using ADOX.Catalog COM component.
    /// </summary>
    private static void CreateDatabaseWithADOX(string path, string connStr)
    {
        // Delete if exists
        if (File.Exists(path))
        {
            try { File.Delete(path); } catch { }
        }

        // Late-bound through the ProgID, so no compile-time interop reference is needed; the
        // lookup by type name is the last attempt before throwing.
        Type catalogType = Type.GetTypeFromProgID("ADOX.Catalog") ?? Type.GetType("ADOX.Catalog")
            ?? throw new Exception("ADOX.Catalog COM component is not registered on this system.\n"
                + "This requires Microsoft Access or Microsoft Access Database Engine to be installed.");

        object? catalog = null;

        try
        {
            // Create is then invoked on this instance with the full connection string, and
            // failures inside it arrive wrapped in TargetInvocationException.
            catalog = Activator.CreateInstance(catalogType)
                ?? throw new Exception("Failed to instantiate ADOX.Catalog");

            // Call Create method
            catalogType.InvokeMember("Create", System.Reflection.BindingFlags.InvokeMethod,
                null, catalog, new object[] { connStr });

            // Close the connection to release the file
            try
            {
                // Closing the catalog's connection after Create releases the file so that the size
                // check and the later OleDbConnection can open it. A failure here is only a
                // warning.
                object? activeConn = catalogType.InvokeMember("ActiveConnection",
                    System.Reflection.BindingFlags.GetProperty, null, catalog, null);
                if (activeConn != null)
                {
                    activeConn.GetType().InvokeMember("Close",
                        System.Reflection.BindingFlags.InvokeMethod, null, activeConn, null);
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(activeConn);
                }
            }
            catch
            {
                Console.Error.WriteLine("WARN: Could not close ADOX ActiveConnection cleanly");
            }
        }
        catch (System.Reflection.TargetInvocationException tie)
        {
            // Unwraps the reflection wrapper so the caller reports the provider's own message.
            throw new Exception(tie.InnerException?.Message ?? tie.Message);
        }
        finally
        {
            if (catalog != null)
            {
                try
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(catalog);
                }
                catch { }
            }
            // Forces collection and finalizers so leftover COM wrappers release the file before
            // the caller checks or reopens it.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    /// <summary>
    /// Builds the columns as the union of keys across all records, in first-seen order, skipping
    /// "id" and deduplicating case-insensitively after sanitizing. For example, {"id":1,"text":"a"}
    /// and {"Text":"b","user":"x"} give ["text","user"].
    /// </summary>
    private static List<string> ExtractHeaders(List<Dictionary<string, object>> records)
    {
        var headers = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var record in records)
        {
            foreach (string key in record.Keys)
            {
                string cleanKey = key ?? "";
                if (string.IsNullOrEmpty(cleanKey)) continue;
                if (cleanKey.Equals("id", StringComparison.OrdinalIgnoreCase)) continue;

                string sanitized = SanitizeColumnName(cleanKey);
                if (string.IsNullOrEmpty(sanitized)) continue;

                if (seen.Add(sanitized))
                {
                    headers.Add(sanitized);
                }
            }
        }

        return headers;
    }

    /// <summary>
    /// Keeps letters, including non-ASCII ones, digits and underscores, and prefixes "_" when the
    /// result starts with a digit, so "2nd-msg" becomes "_2ndmsg". A name made only of symbols
    /// becomes "", which callers skip.
    /// </summary>
    private static string SanitizeColumnName(string name)
    {
        string cleaned = new string((name ?? "").Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        if (cleaned.Length > 0 && char.IsDigit(cleaned[0]))
        {
            cleaned = "_" + cleaned;
        }
        return cleaned;
    }
}
