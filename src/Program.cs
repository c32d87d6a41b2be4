using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using PRIRORA.CmdInterp;
using PRIRORA.TermMan;
using PRIRORA.UtilsLib;

namespace PRIRORA.Severity
{
  public static class Program
  {
    /// <summary>
    /// Logs go under the first argument ("logs" when none is given), in a folder named for
    /// today's date. Each line read from standard input is traced and run as a command.
    /// </summary>
    public static void Main(string[] args)
    {
      MultiWriter multiWriter = new MultiWriter();
      multiWriter.AddWriter(Console.Out);
      Console.SetOut(multiWriter);

      string baseLogFileDir = args.Length > 0 ? args[0] : "logs";
      string currentLogFileDir = Path.Combine(baseLogFileDir, DateTime.Now.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture));
      SeveritySetter.Instance.EarlyInit(baseLogFileDir, currentLogFileDir);

      FilterableSeverityTraceSource trace = new FilterableSeverityTraceSource("Program");
      trace.TraceEvent(TraceEventType.Information, 0, "Logging to " + currentLogFileDir);

      SeveritySetter.Instance.LateInit(multiWriter);
      SeveritySetter.Instance.DumpEarlyTraceInfo();

      string line;
      while ((line = Console.ReadLine()) != null)
      {
        trace.TraceEvent(TraceEventType.Verbose, 0, line);
        Singleton<Interp>.Instance.Execute(line);
      }
    }
  }
}
