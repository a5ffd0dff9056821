using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CyriLin.Tests;

public class ProgramTests
{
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
        var err = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, err.Result);
    }

    private static string JsonFile(string content)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void MainRejectsBadInput()
    {
        string dest = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".accdb");
        var cases = new[]
        {
            (new[] { "a.json", dest }, "ERROR: Usage: CyriLin <json_file_path> <dest_path> <format: ACCDB|MDB>"),
            (new[] { "/nonexistent/a.json", dest, "ACCDB" }, "ERROR: JSON file not found: /nonexistent/a.json"),
            (new[] { JsonFile(" \n "), dest, "ACCDB" }, "ERROR: JSON file is empty"),
            (new[] { JsonFile("[]"), dest, "ACCDB" }, "ERROR: No records to process"),
            (new[] { JsonFile("[{\"text\":\"hi\"}]"), dest, "XLSX" }, "ERROR: Unsupported format: XLSX"),
        };
        foreach (var (args, line) in cases)
        {
            var (code, output, _) = Run(args);
            Assert.Equal(1, code);
            Assert.Equal(line, output.Trim());
        }
    }
}
