/*
 * Runs the built program as a separate dotnet process in a fresh temporary directory, feeds it
 * commands on standard input and compares its standard output with the single log file it writes.
 * Being a separate process, it has its own SeveritySetter and does not share the test fixture's.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using PRIRORA.UtilsLib;
using Xunit;

namespace PRIRORA.Severity.Tests
{
  [Collection("Severity")]
  public class ProgramTests
  {
    [Fact]
    public void StartedProgramRunsTypedCommandsAndLogsItsOutput()
    {
      string workDir = Path.Combine(Path.GetTempPath(), "severity-program-" + Guid.NewGuid());
      Directory.CreateDirectory(workDir);
      string date = DateTime.Now.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture);
      ProcessStartInfo startInfo = new ProcessStartInfo("dotnet")
      {
        WorkingDirectory = workDir,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
      };
      startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Severity.dll"));
      startInfo.ArgumentList.Add("logs");

      using (Process process = Process.Start(startInfo))
      {
        // Program is raised to Verbose so each typed line is traced; after "SETF Program hel" only
        // lines containing "hel" are traced, so "goodbye" is not. Closing input ends the program's
        // read loop.
        process.StandardInput.Write("TRACE SHow\nTRACE SET Program VER\nhello\nTRACE SETF Program hel\ngoodbye\n");
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30000));

        Assert.StartsWith("Program Information: 0 : Logging to " + Path.Combine("logs", date), output);
        Assert.Matches(@"Program +Level Information -> To console\nSeveritySetter +Level Information -> To console\n", output);
        Assert.Contains("Program Verbose: 0 : hello\n", output);
        Assert.DoesNotContain(": goodbye", output);

        string logFile = Directory.GetFiles(Path.Combine(workDir, "logs", date)).Single();
        // The file name holds a date and time in six number groups and the build type.
        Assert.Matches(@"/Severity_\d{4}(_\d\d){5}_" + ProcessUtil.BuildType + @"\.log$", logFile);
        // Everything written to the console is mirrored in full into the log file.
        Assert.Equal(output, File.ReadAllText(logFile));
      }

      Directory.Delete(workDir, true);
    }
  }
}
