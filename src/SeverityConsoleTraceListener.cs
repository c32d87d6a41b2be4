using System.Diagnostics;

namespace PRIRORA.Severity
{
  public class SeverityConsoleTraceListener : ConsoleTraceListener
  {
    public SeverityConsoleTraceListener()
    {
      // SHowCon reads this filter, and SETCon replaces it.
      Filter = new EventTypeFilter(SourceLevels.All);
    }
  }
}
