/*
 * Drives the TRACE level through the shared interpreter and checks the printed replies, the switch
 * levels and the console listeners of traces. All tests share one SeverityFixture through the
 * Severity collection, so registered traces, remembered levels and the console listener's filter
 * persist between tests. For that reason each test uses its own trace names, and a test that
 * changes the console filter sets it back. Commands are accepted by full name or by their capitals
 * in any case, and several tests check both forms.
 */
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace PRIRORA.Severity.Tests
{
  [Collection("Severity")]
  public class CommandTests
  {
    private readonly SeverityFixture m_fixture;

    public CommandTests(SeverityFixture fixture)
    {
      m_fixture = fixture;
    }

    /// <summary>
    /// A trace counts as listening on the console when any of its listeners is a
    /// SeverityConsoleTraceListener.
    /// </summary>
    private static bool ListensOnConsole(TraceSource trace)
    {
      return trace.Listeners.OfType<SeverityConsoleTraceListener>().Any();
    }

    [Fact]
    public void ShowLevelsAnswersToItsFullAndShortNames()
    {
      string output = m_fixture.Run("TRACE SHowLevels");
      Assert.StartsWith("Valid levels are", output);
      Assert.Contains("ACTivityTracing", output);
      // The capitals of SHowLevels are "SHL", so "trace shl" must reach the same command and print
      // identical text.
      Assert.Equal(output, m_fixture.Run("trace shl"));
    }

    [Fact]
    public void UnknownWordsListWhatIsKnown()
    {
      // A blank line splits into no words, so Execute returns before printing anything.
      Assert.Equal("", m_fixture.Run("   "));
      // An unmatched first word lists each known level; the expected text shows TRACE as the only
      // level in this setup.
      Assert.Equal("Known levels:\n  TRACE        Control tracing from various subsystems.\n", m_fixture.Run("bogus SET"));

      string help = m_fixture.Run("TRACE");
      // A level word alone leaves the command word empty, which matches no TRACE command, so the
      // level's help is printed with each command and the usage of its arguments.
      Assert.StartsWith("TRACE: Control tracing from various subsystems.\n  SHow         [name] [t/f]", help);
      Assert.Contains("\n      [ShowFilter]     Only traces", help);
      Assert.Contains("\n  SETFilters   Set space-separated", help);
      Assert.Contains("\n      <TraceName>      The name", help);
      Assert.Contains("\n      -w               If supplied", help);
      // SETx is neither a full name nor a capitals form, so it falls back to the same help.
      Assert.Equal(help, m_fixture.Run("TRACE SETx"));
    }

    [Fact]
    public void ShowListsTracesByNameAndTheirListeners()
    {
      // The objects are not kept; the constructor's registration alone makes them visible to SHow.
      new SeverityTraceSource("ShowAlpha");
      new SeverityTraceSource("ShowBeta");

      string all = m_fixture.Run("TRACE SHow");
      Assert.Contains("ShowAlpha", all);
      Assert.Contains("ShowBeta", all);
      Assert.Contains("SeveritySetter", all);

      // A partial name in any case finds ShowAlpha; a trailing true adds one line per listener
      // with its type and name.
      Assert.Equal("ShowAlpha Level Information -> To console\n", m_fixture.Run("TRACE sh showal"));
      Assert.Equal("ShowAlpha Level Information -> To console\n System.Diagnostics.DefaultTraceListener Default\n PRIRORA.Severity.SeverityConsoleTraceListener Severity\n\n",
        m_fixture.Run("TRACE SH SHOWAL T"));
      Assert.Equal("No traces found.\n", m_fixture.Run("TRACE SH nosuchtrace"));
    }

    [Fact]
    public void SetAppliesNowOrWhenTheTraceIsAdded()
    {
      // New traces start with the console listener, as the SHow output above shows, so it is
      // removed first to see whether SET leaves it off or adds it back.
      SeverityTraceSource trace = new SeverityTraceSource("SetOne");
      m_fixture.Run("TRACE UNL SetOne");
      // The trailing f keeps the console listener off, and the lowercase "setone" and "err" still
      // resolve to SetOne and Error.
      Assert.Equal("Set SetOne to Error\n", m_fixture.Run("TRACE SET setone err f"));
      Assert.Equal(SourceLevels.Error, trace.Switch.Level);
      Assert.False(ListensOnConsole(trace));

      // With no flag given, SET adds the console listener back.
      Assert.Equal("Set SetOne to Verbose and added console listener\n", m_fixture.Run("TRACE SET SetOne VER"));
      Assert.Equal(SourceLevels.Verbose, trace.Switch.Level);
      Assert.True(ListensOnConsole(trace));

      // A level set for a name not yet registered is remembered and applied when a trace of that
      // name is constructed.
      Assert.Contains("Level will be applied if trace is added later.", m_fixture.Run("TRACE SET SetLater war"));
      Assert.Equal(SourceLevels.Warning, new SeverityTraceSource("SetLater").Switch.Level);
    }

    [Fact]
    public void SetNameAppliesToEveryTraceContainingTheNameNowAndLater()
    {
      SeverityTraceSource trace = new SeverityTraceSource("NameGroupA");
      m_fixture.Run("TRACE UNL NameGroupA");
      // SETN matches by contained text in any case: "namegroup" hits NameGroupA now and
      // OtherNameGroupB when it is created.
      Assert.Equal("Set NameGroupA to Critical\n", m_fixture.Run("TRACE SETN namegroup cri f"));
      Assert.Equal(SourceLevels.Critical, trace.Switch.Level);
      Assert.False(ListensOnConsole(trace));
      Assert.Equal(SourceLevels.Critical, new SeverityTraceSource("OtherNameGroupB").Switch.Level);

      // Even with no match now, the level is stored for traces added later whose names contain the
      // text.
      Assert.StartsWith("No matching traces found", m_fixture.Run("TRACE SETName nameless err"));
      Assert.Equal(SourceLevels.Error, new SeverityTraceSource("NamelessLater").Switch.Level);
    }

    [Fact]
    public void SetAllSetsEveryRegisteredTrace()
    {
      SeverityTraceSource trace = new SeverityTraceSource("SetAllOne");
      m_fixture.Run("TRACE UNL SetAllOne");
      Assert.Equal("Set all traces to Warning and added console listener\n", m_fixture.Run("TRACE SETAll war"));
      Assert.Equal(SourceLevels.Warning, trace.Switch.Level);
      Assert.True(ListensOnConsole(trace));

      m_fixture.Run("TRACE UNL SetAllOne");
      // With f, SETA changes every level but does not restore the removed console listener.
      Assert.Equal("Set all traces to Information\n", m_fixture.Run("TRACE SETA inf f"));
      Assert.Equal(SourceLevels.Information, trace.Switch.Level);
      Assert.False(ListensOnConsole(trace));
    }

    [Fact]
    public void SetConLimitsWhatReachesTheConsole()
    {
      SeverityTraceSource trace = new SeverityTraceSource("ConTrace");
      // The console listener starts at All; the last line of this test sets it back, since the
      // same listener serves every later test.
      Assert.Equal("Console trace listener Level All\n", m_fixture.Run("TRACE SHowCon"));
      Assert.Equal("Set console trace listener to Warning\n", m_fixture.Run("TRACE SETCon war"));
      Assert.Equal("Console trace listener Level Warning\n", m_fixture.Run("TRACE shc"));
      // Information falls below Warning at the console listener's filter, so only the warning line
      // is printed.
      Assert.Equal("ConTrace Warning: 0 : shown\n", m_fixture.Output(() =>
      {
        trace.TraceEvent(TraceEventType.Information, 0, "hidden");
        trace.TraceEvent(TraceEventType.Warning, 0, "shown");
      }));
      m_fixture.Run("TRACE SETC all");
    }

    [Fact]
    public void ListenAndUnlistenMoveTheConsoleListener()
    {
      SeverityTraceSource trace = new SeverityTraceSource("ListenOne");
      Assert.Equal("Removed console trace listener from ListenOne\n", m_fixture.Run("TRACE UNListen listenone"));
      // With its console listener removed, the trace's events print nothing to the console.
      Assert.Equal("", m_fixture.Output(() => trace.TraceEvent(TraceEventType.Warning, 0, "message")));

      Assert.Equal("Added console trace listener to ListenOne\n", m_fixture.Run("TRACE l LISTENONE"));
      Assert.Equal("ListenOne Warning: 0 : message\n", m_fixture.Output(() => trace.TraceEvent(TraceEventType.Warning, 0, "message")));
      Assert.Equal("Trace not found\n", m_fixture.Run("TRACE Listen nosuchtrace"));
      Assert.Equal("Trace not found\n", m_fixture.Run("TRACE UNL nosuchtrace"));

      // UNL with no name removes the console listener from every registered trace.
      Assert.Equal("Removed console trace listener from all traces\n", m_fixture.Run("TRACE unl"));
      Assert.Equal("", m_fixture.Output(() => trace.TraceEvent(TraceEventType.Warning, 0, "message")));
    }

    [Fact]
    public void LevelWordsMatchOnTheirFirstThreeLetters()
    {
      SeverityTraceSource trace = new SeverityTraceSource("LevelWords");
      // Level words are compared on their first three letters: "verBOSITY" gives Verbose and "Act"
      // gives ActivityTracing.
      m_fixture.Run("TRACE SET LevelWords verBOSITY f");
      Assert.Equal(SourceLevels.Verbose, trace.Switch.Level);
      m_fixture.Run("TRACE SET LevelWords Act f");
      Assert.Equal(SourceLevels.ActivityTracing, trace.Switch.Level);

      // Two letters are refused, the valid levels are listed, and the earlier level stays.
      string output = m_fixture.Run("TRACE SET LevelWords wa f");
      Assert.StartsWith("Unrecognised trace level.\nValid levels are", output);
      Assert.Equal(SourceLevels.ActivityTracing, trace.Switch.Level);
    }
  }
}
