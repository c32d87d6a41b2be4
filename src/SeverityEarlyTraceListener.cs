using System.Diagnostics;
using System.IO;
using System.Text;

namespace PRIRORA.Severity
{
  public class SeverityEarlyTraceListener : TextWriterTraceListener
  {
    /// <summary>
    /// Each write is flushed, so the stream holds every early message when it is dumped.
    /// </summary>
    public SeverityEarlyTraceListener(Stream stream)
      : base(new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true })
    {
    }
  }
}
