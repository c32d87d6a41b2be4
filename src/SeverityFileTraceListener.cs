using System.Diagnostics;
using System.IO;

namespace PRIRORA.Severity
{
  public class SeverityFileTraceListener : TextWriterTraceListener
  {
    /// <summary>
    /// Each write is flushed, so the size monitor sees the file's real length.
    /// </summary>
    public SeverityFileTraceListener(string filePath)
      : base(new StreamWriter(filePath, true) { AutoFlush = true })
    {
      FilePath = filePath;
    }

    public string FilePath { get; }
  }
}
