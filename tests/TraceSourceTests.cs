/*
 * Tests trace registration with SeveritySetter, the early-trace dump and the message filters of
 * FilterableSeverityTraceSource set through SETFilters. Filtering is judged by which events reach
 * the captured console.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace PRIRORA.Severity.Tests
{
  [Collection("Severity")]
  public class TraceSourceTests
  {
    private readonly SeverityFixture m_fixture;

    public TraceSourceTests(SeverityFixture fixture)
    {
      m_fixture = fixture;
    }

    [Fact]
    public void EarlyTracesWaitForLateInitAndAreDumpedOnce()
    {
      Assert.Equal("", m_fixture.ConsoleBeforeLateInit);
      // The first dump prints the message held since before LateInit, and the second prints
      // nothing, so each early message is dumped once.
      Assert.Equal("EarlyTrace Information: 0 : early message\n", m_fixture.Output(SeveritySetter.Instance.DumpEarlyTraceInfo));
      Assert.Equal("", m_fixture.Output(SeveritySetter.Instance.DumpEarlyTraceInfo));
    }

    [Fact]
    public void AddRefusesATakenNameAndRemoveSaysWhetherItWasRegistered()
    {
      SeverityTraceSource first = new SeverityTraceSource("Taken");
      SeverityTraceSource second = new SeverityTraceSource("Taken");
      // A second trace with a taken name is refused and keeps only the Default listener.
      Assert.False(SeveritySetter.Instance.Add(second));
      Assert.Equal(new[] { "Default" }, second.Listeners.Cast<TraceListener>().Select(listener => listener.Name));

      Assert.True(SeveritySetter.Instance.Remove(first));
      Assert.False(SeveritySetter.Instance.Remove(first));
    }

    [Fact]
    public void SetFiltersKeepsOnlyMessagesContainingAFilter()
    {
      FilterableSeverityTraceSource trace = new FilterableSeverityTraceSource("FilterOne");
      // Filters are plain substrings by default: "hello" contains "hel", while "other" contains
      // neither filter.
      Assert.Equal("Setting filters for FilterOne to the following: hel bye\n", m_fixture.Run("TRACE SETFilters filterone hel bye"));
      Assert.Equal("FilterOne Information: 0 : hello\n", m_fixture.Output(() =>
      {
        trace.TraceEvent(TraceEventType.Information, 0, "hello");
        trace.TraceEvent(TraceEventType.Information, 0, "other");
      }));
      Assert.Equal("FilterOne Level Information -> To console, Filters: hel bye\n", m_fixture.Run("TRACE SH FilterOne"));

      // With -w a filter must stand as a whole word, so "hello" no longer passes but "say hel now"
      // does.
      m_fixture.Run("TRACE SETF -w FilterOne hel");
      Assert.Equal("FilterOne Information: 0 : say hel now\n", m_fixture.Output(() =>
      {
        trace.TraceEvent(TraceEventType.Information, 0, "hello");
        trace.TraceEvent(TraceEventType.Information, 0, "say hel now");
      }));

      // The switch may come anywhere, and with no filter words the filter set is empty, which
      // turns filtering off, so "other" passes again.
      m_fixture.Run("TRACE SETF FilterOne -w");
      Assert.Equal("FilterOne Information: 0 : other\n", m_fixture.Output(() => trace.TraceEvent(TraceEventType.Information, 0, "other")));
      Assert.Equal("FilterOne Level Information -> To console\n", m_fixture.Run("TRACE SH FilterOne"));

      Assert.Equal("Trace source SeveritySetter is not filterable. Use FilterableSeverityTraceSource instead.\n", m_fixture.Run("TRACE SETF SeveritySetter x"));
      Assert.Equal("Failed to find trace source: nosuchtrace\n", m_fixture.Run("TRACE SETF nosuchtrace x"));
    }

    [Fact]
    public void SetFiltersFindsTracesWhileAnotherThreadAddsThem()
    {
      // Creating and removing the same name 20,000 times keeps the registry changing while the
      // main thread runs SETF lookups, which must keep giving the normal reply.
      Thread adder = new Thread(() =>
      {
        for (int i = 0; i < 20000; i++)
        {
          SeveritySetter.Instance.Remove(new SeverityTraceSource("FilterRace"));
        }
      });
      adder.Start();
      while (adder.IsAlive)
      {
        Assert.Equal("Failed to find trace source: nosuchtrace\n", m_fixture.Run("TRACE SETF nosuchtrace x"));
      }
    }
  }
}
