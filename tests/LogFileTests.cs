/*
 * Checks that console text and traces reach the newest log file, and that logging rolls over to a
 * new "_Cont.log" file on command or once the file grows past four mebibytes. The newest file is
 * the ordinal maximum of the names, so these tests rely on names sorting in creation order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PRIRORA.Severity.Tests
{
  [Collection("Severity")]
  public class LogFileTests
  {
    private readonly SeverityFixture m_fixture;

    public LogFileTests(SeverityFixture fixture)
    {
      m_fixture = fixture;
    }

    private static string[] ReadLines(string path)
    {
      // FileShare.ReadWrite lets the file be read while the logging writer still has it open for
      // writing.
      using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
      {
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
      }
    }

    [Fact]
    public void ConsoleOutputAndTracesAlsoGoToTheLogFile()
    {
      Console.WriteLine("console line for the log");
      new SeverityTraceSource("LogFileTrace").TraceEvent(TraceEventType.Warning, 0, "traced line for the log");

      string[] lines = ReadLines(m_fixture.NewestLogFile());
      Assert.Contains("console line for the log", lines);
      Assert.Contains("LogFileTrace Warning: 0 : traced line for the log", lines);
    }

    [Fact]
    public void BeginNewClosesTheFileAndAnnouncesItForArchiving()
    {
      // Log names carry the time to the second, as the pattern in ProgramTests shows, so waiting
      // over a second lets the next file's name differ from earlier ones.
      Thread.Sleep(1100);
      string oldFile = m_fixture.NewestLogFile();
      string archived = null;
      bool closedWhenAnnounced = false;
      EventHandler<FileCanBeArchivedEventArgs> handler = (sender, args) =>
      {
        archived = args.FilePath;
        // Opening with FileShare.None succeeds only if no one else still holds the file, so this
        // shows it was closed before the event was raised.
        using (File.Open(args.FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
          closedWhenAnnounced = true;
        }
      };
      SeveritySetter.Instance.FileAvailableForArchiving += handler;
      m_fixture.Run("TRACE BEGinnew");
      SeveritySetter.Instance.FileAvailableForArchiving -= handler;

      string newFile = m_fixture.NewestLogFile();
      Assert.EndsWith("_Cont.log", newFile);
      Assert.Equal(oldFile, archived);
      Assert.True(closedWhenAnnounced);
      Assert.Equal($"Transferring logging to file '{newFile}'", ReadLines(oldFile).Last());
      Assert.Equal($"Transferred logging from file '{oldFile}'", ReadLines(newFile).First());

      Console.WriteLine("after the rollover");
      Assert.Contains("after the rollover", ReadLines(newFile));
      Assert.DoesNotContain("after the rollover", ReadLines(oldFile));
    }

    [Fact]
    public void FilePastFourMebibytesRollsOverByItself()
    {
      Thread.Sleep(1100);
      string oldFile = m_fixture.NewestLogFile();
      // Fills the file to exactly 4,194,304 bytes; the monitor fires only when the length is
      // greater than its limit, so no rollover is expected yet.
      Console.Write(new string('x', (int)(4 * 1024 * 1024 - new FileInfo(oldFile).Length)));
      // 2.5 seconds spans at least two of the monitor's one-second checks.
      Thread.Sleep(2500);
      Assert.Equal(oldFile, m_fixture.NewestLogFile());

      // One more byte crosses the limit, and the loop waits up to ten seconds for the new file.
      Console.Write('x');
      Stopwatch stopwatch = Stopwatch.StartNew();
      while (m_fixture.NewestLogFile() == oldFile && stopwatch.Elapsed < TimeSpan.FromSeconds(10))
      {
        Thread.Sleep(100);
      }
      // Drops the four mebibytes of x from the captured console so later tests do not get them.
      m_fixture.Captured.GetStringBuilder().Clear();

      Assert.EndsWith("_Cont.log", m_fixture.NewestLogFile());
    }
  }
}
