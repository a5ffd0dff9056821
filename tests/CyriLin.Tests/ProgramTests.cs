/*
 * Runs the built CyriLin.dll as a child process through dotnet, then checks its exit code, its
 * output text and the ChatMessages table it writes, which is read back with Microsoft.Data.Sqlite.
 * Each test writes its JSON input to a new temporary file and picks a fresh destination path, so
 * tests share no files. Run serves every test, and ReadTable reads the result of each successful
 * export.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CyriLin.Tests;

public class ProgramTests
{
    /// <summary>
    /// Returns the child's exit code, its full standard output and its full standard error.
    /// </summary>
    private static (int Code, string Out, string Err) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CyriLin.dll"));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is drained in the background while standard output is read; reading one
        // stream to its end first could stall if the child filled the other pipe.
        var err = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        // ExitCode can only be read once the process has exited.
        process.WaitForExit();
        return (process.ExitCode, output, err.Result);
    }

    private static string JsonFile(string content)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// The GUID name makes sure no such file exists yet; with an empty extension the result serves
    /// as a directory that doesn't exist.
    /// </summary>
    private static string NewDest(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);

    /// <summary>
    /// Returns the column names as the first row, then each record in row_id order as strings; a
    /// database null becomes "" through DBNull's ToString.
    /// </summary>
    private static List<string[]> ReadTable(string path)
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = new SqliteCommand("SELECT * FROM ChatMessages ORDER BY row_id", connection);
        using var reader = command.ExecuteReader();
        var rows = new List<string[]>();
        var columns = new string[reader.FieldCount];
        for (int i = 0; i < columns.Length; i++)
            columns[i] = reader.GetName(i);
        rows.Add(columns);
        while (reader.Read())
        {
            var row = new string[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
                row[i] = reader.GetValue(i).ToString()!;
            rows.Add(row);
        }
        return rows;
    }

    [Fact]
    public void ExportsRecordsToChatMessages()
    {
        // Expected mapping: "2nd" becomes "_2nd", "a b!" becomes "ab", "id" gets no column, and
        // row_id counts from 1.
        string json = JsonFile("[{\"id\":7,\"sender\":\"Anna\",\"text\":\"Привет\"},"
            + "{\"sender\":\"Boris\",\"2nd\":\"x\"},{\"a b!\":\"y\",\"text\":\"Hi\"}]");
        string dest = NewDest(".accdb");
        var (code, output, _) = Run(json, dest, "ACCDB");
        Assert.Equal(0, code);
        Assert.Equal("__BRIDGE_SUCCESS__", output.Trim());
        Assert.Equal(new[]
        {
            new[] { "row_id", "sender", "text", "_2nd", "ab" },
            new[] { "1", "Anna", "Привет", "", "" },
            new[] { "2", "Boris", "", "x", "" },
            new[] { "3", "", "Hi", "", "y" },
        }, ReadTable(dest));
    }

    [Fact]
    public void MdbReplacesExistingFile()
    {
        string dest = NewDest(".mdb");
        File.WriteAllText(dest, "old");
        var (code, _, err) = Run(JsonFile("[{\"text\":\"hi\"}]"), dest, "mdb");
        Assert.Equal(0, code);
        // The lowercase format "mdb" is accepted, and the provider note goes to standard error,
        // not standard output.
        Assert.Contains("INFO: Using provider: Microsoft.Jet.OLEDB.4.0", err);
        Assert.Equal(new[] { "1", "hi" }, ReadTable(dest)[1]);
    }

    [Fact]
    public void MergesHeadersAndCutsLongValues()
    {
        // One character over the 65000 limit the test expects values to be cut to.
        string longText = new string('a', 65001);
        // "Text", "te-xt" and "text" should merge into one column that keeps the first spelling
        // seen.
        string json = JsonFile("[{\"Text\":\"one\"},{\"te-xt\":\"two\"},{\"text\":\"" + longText + "\"}]");
        string dest = NewDest(".accdb");
        Assert.Equal(0, Run(json, dest, "ACCDB").Code);
        var table = ReadTable(dest);
        Assert.Equal(new[] { "row_id", "Text" }, table[0]);
        Assert.Equal(new[] { "one", "two", longText[..65000] }, table.GetRange(1, 3).ConvertAll(row => row[1]));
    }

    [Fact]
    public void ExportFailuresExitWithError()
    {
        string dest = NewDest(".accdb");
        // "id" and "ID" are the only keys, so no column is left, and no file may be created.
        var (code, output, _) = Run(JsonFile("[{\"id\":1},{\"ID\":2}]"), dest, "ACCDB");
        Assert.Equal(1, code);
        Assert.Contains("No valid columns found in the data", output);
        Assert.False(File.Exists(dest));

        (code, output, _) = Run(JsonFile("[{\"text\":\"hi\"}]"), Path.Combine(NewDest(""), "a.accdb"), "ACCDB");
        Assert.Equal(1, code);
        Assert.StartsWith("ERROR: No compatible Microsoft Access Database Engine", output);
    }

    [Fact]
    public void MainRejectsBadInput()
    {
        string dest = NewDest(".accdb");
        var cases = new[]
        {
            (new[] { "a.json", dest }, "ERROR: Usage: CyriLin <json_file_path> <dest_path> <format: ACCDB|MDB>"),
            (new[] { "/nonexistent/a.json", dest, "ACCDB" }, "ERROR: JSON file not found: /nonexistent/a.json"),
            (new[] { JsonFile(" \n "), dest, "ACCDB" }, "ERROR: JSON file is empty"),
            (new[] { JsonFile("[]"), dest, "ACCDB" }, "ERROR: No records to process"),
            (new[] { JsonFile("[{\"text\":\"hi\"}]"), dest, "XLSX" }, "ERROR: Unsupported format: XLSX"),
        };
        // Every case must exit with 1 and print exactly its line.
        foreach (var (args, line) in cases)
        {
            var (code, output, _) = Run(args);
            Assert.Equal(1, code);
            Assert.Equal(line, output.Trim());
        }
    }
}
