/*
 * Sets up process-wide logging once for all tests in the Severity collection and captures console
 * output for them. The order matters: the MultiWriter becomes Console.Out before EarlyInit, a
 * trace writes between EarlyInit and LateInit so an early message exists, and the console is
 * sampled before LateInit so a test can check that nothing was printed early. Output and Run clear
 * the capture first, so each returns only the text written during its own action.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PRIRORA.CmdInterp;
using PRIRORA.TermMan;
using PRIRORA.UtilsLib;
using Xunit;

namespace PRIRORA.Severity.Tests
{
  /// <summary>
  /// Wires SeveritySetter once for the process, as the start does, with the console captured.
  /// </summary>
  public class SeverityFixture : IDisposable
  {
    private readonly string m_baseDir = Path.Combine(Path.GetTempPath(), "severity-tests-" + Guid.NewGuid());

    public SeverityFixture()
    {
      // Property initialisers run before the constructor body, so MultiWriter and Captured already
      // exist here.
      Console.SetOut(MultiWriter);
      MultiWriter.AddWriter(Captured);
      SeveritySetter.Instance.EarlyInit(m_baseDir, CurrentDir);

      new SeverityTraceSource("EarlyTrace").TraceEvent(TraceEventType.Information, 0, "early message");
      ConsoleBeforeLateInit = Captured.ToString();

      SeveritySetter.Instance.LateInit(MultiWriter);
    }

    public string CurrentDir => Path.Combine(m_baseDir, "current");
    public MultiWriter MultiWriter { get; } = new MultiWriter();
    public StringWriter Captured { get; } = new StringWriter();
    public string ConsoleBeforeLateInit { get; }

    /// <summary>
    /// Returns what the action wrote to the console.
    /// </summary>
    public string Output(Action action)
    {
      Captured.GetStringBuilder().Clear();
      action();
      return Captured.ToString();
    }

    public string Run(string line)
    {
      return Output(() => Singleton<Interp>.Instance.Execute(line));
    }

    public string NewestLogFile()
    {
      // The ordinal maximum is the newest file only because names sort in time order.
      return Directory.GetFiles(CurrentDir).Max(StringComparer.Ordinal);
    }

    public void Dispose()
    {
      Directory.Delete(m_baseDir, true);
    }
  }

  [CollectionDefinition("Severity")]
  public class SeverityCollection : ICollectionFixture<SeverityFixture>
  {
  }
}
