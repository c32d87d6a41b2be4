using System.Diagnostics;

namespace PRIRORA.Severity
{
  public class SeverityTraceSource : TraceSource
  {
    /// <summary>
    /// The new trace is registered with SeveritySetter, so the TRACE commands reach it.
    /// </summary>
    public SeverityTraceSource(string name)
      : this(name, true)
    {
    }

    private SeverityTraceSource(string name, bool register)
      : base(name, SourceLevels.Information)
    {
      if (register)
      {
        SeveritySetter.Instance.Add(this);
      }
    }

    /// <summary>
    /// SeveritySetter's own trace is made while SeveritySetter is being constructed, so it is not
    /// registered here: LateInit adds it.
    /// </summary>
    public static SeverityTraceSource CreateSeveritySetterTrace()
    {
      return new SeverityTraceSource("SeveritySetter", false);
    }
  }
}
