/*
 * Keeps a registry of named TraceSource objects, attaches listeners to them, rotates the log file
 * they write to, and registers the TRACE terminal commands that change their levels. Startup order
 * matters. The constructor buffers all trace output in memory through an early listener. EarlyInit
 * fixes the log name and creates the directories. LateInit opens the first log file, swaps the
 * early listener for the console listener and registers its own trace. DumpEarlyTraceInfo then
 * replays the buffer to the console. FileSizeMonitor calls back at 4 MiB to start a new file, and
 * levels set by command for traces not yet added are remembered and applied when they are added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PRIRORA.CmdInterp;
using PRIRORA.TermMan;
using PRIRORA.UtilsLib;

namespace PRIRORA.Severity
{
  /// <summary>
  /// Shared as a singleton, so the static size-limit handler and the command handlers all reach the
  /// same registry and listeners.
  /// </summary>
  public class SeveritySetter : Singleton<SeveritySetter>
  {
    /// <summary>
    /// Keyed by TraceSource.Name with its original case, so Dictionary.Add rejects a second trace
    /// with the same name. Commands find entries case-insensitively by lower-casing both sides.
    /// </summary>
    private readonly Dictionary<string, TraceSource> m_traces;
    /// <summary>
    /// Registered like any other trace during LateInit, and used to report failures of this class
    /// itself.
    /// </summary>
    private readonly SeverityTraceSource m_ownTrace = SeverityTraceSource.CreateSeveritySetterTrace();
    /// <summary>
    /// Guards m_traces, the listener collections of the registered traces, m_early and the early
    /// listener and stream.
    /// </summary>
    private readonly object m_addLock = new object();
    /// <summary>
    /// Guards m_fileListener while the current log file is replaced.
    /// </summary>
    private readonly object m_fileListenerLock = new object();

    private SeverityFileTraceListener m_fileListener;
    /// <summary>
    /// Lower-cased substrings from SETName and their levels. Entries are only added or overwritten,
    /// and every later Add applies those whose substring occurs in the new trace's name.
    /// </summary>
    private Dictionary<string, SourceLevels> m_setNameInfo = new Dictionary<string, SourceLevels>();
    /// <summary>
    /// Lower-cased exact names from SET that matched no registered trace at the time. They are
    /// applied to a trace added later under that name, in any case.
    /// </summary>
    private Dictionary<string, SourceLevels> m_setInfo = new Dictionary<string, SourceLevels>();
    private MultiWriter m_multiWriter;
    /// <summary>
    /// Receives everything the early listener writes until DumpEarlyTraceInfo reads it out and
    /// drops it.
    /// </summary>
    private MemoryStream m_earlyMemoryStream;
    /// <summary>
    /// While true, Add also attaches the early listener;
    /// CreateConsoleTraceListenerAndRemoveEarlyListener clears it.
    /// </summary>
    private bool m_early = true;
    private SeverityEarlyTraceListener m_earlyListener;
    /// <summary>
    /// Only created by EarlyInit; log files go into m_currentLogFileDir.
    /// </summary>
    private string m_baseLogFileDir;
    private string m_currentLogFileDir;

    /// <summary>
    /// Commands registered with a UserArgumentValues handler receive parsed arguments, while the
    /// others read their own tokens from Interp.
    /// </summary>
    public SeveritySetter()
    {
      m_earlyListener = new SeverityEarlyTraceListener(m_earlyMemoryStream = new MemoryStream());
      m_traces = new Dictionary<string, TraceSource>();

      CmdLevel traceLevel = new CmdLevel("TRACE", "Control tracing from various subsystems.");
      traceLevel.AddCmd(new Cmd("SHow", "[name] [t/f] Show level of traces [containing name] [and list listeners - defaults to false].", ShowCmd,
        new OptionalArgument("ShowFilter", "Only traces containing the provided name will be displayed."),
        new OptionalArgument("ListListeners", "Whether to list the listeners also.")));
      traceLevel.AddCmd(new Cmd("SHowLevels", "Show the available trace levels.", ShowLevelsCmd));
      traceLevel.AddCmd(new Cmd("SET", "<trace> <level> [t/f] Set <trace> to <level> [and add console trace listener - defaults to true].", SetCmd));
      traceLevel.AddCmd(new Cmd("SETName", "<name> <level> [t/f] Set all traces which contain <name> to <level> [and add console trace listener - defaults to true].", SetNameCmd));
      traceLevel.AddCmd(new Cmd("SETAll", "<level> [t/f] Set all traces to <level> [and add console trace listener - defaults to true].", SetAllCmd));
      traceLevel.AddCmd(new Cmd("SETCon", "<level> Set the console trace listener itself to <level>.", SetConCmd));
      traceLevel.AddCmd(new Cmd("SHowCon", "Show level of the console trace listener itself.", ShowConCmd));
      traceLevel.AddCmd(new Cmd("Listen", "<trace> Add console trace listener to <trace>.", ListenCmd));
      traceLevel.AddCmd(new Cmd("UNListen", "[trace] Remove console trace listener [from specified trace only].", UnlistenCmd));
      traceLevel.AddCmd(new Cmd("BEGinnew", "Close the current log file and begin a new one.", BeginNewLogFile));
      traceLevel.AddCmd(new Cmd("SETFilters",
          "Set space-separated strings to use as filters. Trace messages that do not contain any of the filter strings will not be traced. If no arguments are provided, filtering will be removed.",
          SetFilters, new MandatoryArgument(TraceNameArgument, "The name of the trace source."),
          new MandatoryArgument(SetFiltersArgument, "Space-separated filter strings."),
          new SwitchArgument('w', MatchWholeWordArgument, "If supplied, filter strings will only work if there is a whole-word match.")));

      Singleton<Interp>.Instance.AddCmd(traceLevel);
    }

    /// <summary>
    /// EarlyInit replaces this default with the executable name plus any extra identifier, which
    /// changes the prefix of every log file created afterwards.
    /// </summary>
    public static string LogName { get; set; } = ProcessUtil.ExecutableName;
    /// <summary>
    /// Null until LateInit, so commands that use it rely on LateInit having run.
    /// </summary>
    private TextWriterTraceListener ConsoleListener { get; set; }

    /// <summary>
    /// Raised with the path of a log file that rotation has just closed.
    /// </summary>
    public event EventHandler<FileCanBeArchivedEventArgs> FileAvailableForArchiving;

    /// <summary>
    /// The name is built as LogName, the local time to the second, the build type and, for rotated
    /// files, "_Cont". For example a LogName of "app" gives
    /// "app_&lt;yyyy_MM_dd_HH_mm_ss&gt;_&lt;BuildType&gt;_Cont.log". Monitoring starts at once with
    /// a limit of 4 * 1024 * 1024 = 4,194,304 bytes.
    /// </summary>
    private SeverityFileTraceListener CreateFileListenerAndMonitor(bool isContinuation)
    {
      string logFilePath = Path.Combine(m_currentLogFileDir, $"{LogName}_{DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture)}_{ProcessUtil.BuildType}{(isContinuation ? "_Cont" : "")}.log");
      SeverityFileTraceListener fileListener = new SeverityFileTraceListener(logFilePath);
      Singleton<FileSizeMonitor>.Instance.StartMonitoringFile(logFilePath, 4 * 1024 * 1024, MaxLogFileSizeExceededEventHandler);
      return fileListener;
    }

    /// <summary>
    /// Accepts null so the error path of BeginNewLogFile can pass a listener that was never
    /// created. Monitoring stops before the flush and close, so the monitor no longer tracks the
    /// path once the file is closed.
    /// </summary>
    private static void UnmonitorAndCloseFileListener(SeverityFileTraceListener fileListener)
    {
      if (fileListener == null)
      {
        return;
      }

      string logFilePath = fileListener.FilePath;

      Singleton<FileSizeMonitor>.Instance.StopMonitoringFile(logFilePath);

      fileListener.Flush();
      fileListener.Close();
    }

    /// <summary>
    /// Routes the size-limit callback through the singleton, so rotation from the monitor and from
    /// the BEGinnew command take the same path.
    /// </summary>
    private static void MaxLogFileSizeExceededEventHandler(object sender, EventArgs eventArgs)
    {
      Instance.BeginNewLogFile();
    }

    /// <summary>
    /// Holds the new listener in newListener until it has taken over the output. Setting it to null
    /// after the swap tells the catch block not to close the file that is now in use.
    /// </summary>
    private void BeginNewLogFile()
    {
      SeverityFileTraceListener newListener = null;
      try
      {
        SeverityFileTraceListener oldListener = null;

        // Lock around the creation of the new file so that we don't have a chicken and egg situation while
        // trying to log.
        lock (m_fileListenerLock)
        {
          oldListener = m_fileListener;
          newListener = CreateFileListenerAndMonitor(true);

          // The first line of the new file names the file it continues.
          newListener.WriteLine($"Transferred logging from file '{oldListener.FilePath}'");

          // The swap happens under m_fileListenerLock, so output routed through the multi-writer
          // never goes to a closed writer. This step needs LateInit to have set m_multiWriter
          // first. Otherwise the call throws, and the catch below traces the error and closes the
          // new file.
          m_multiWriter.ReplaceWriter(oldListener.Writer, newListener.Writer);

          // The last line of the old file names its successor. Together with the line above, a
          // reader can follow the chain of files in either direction.
          oldListener.WriteLine($"Transferring logging to file '{newListener.FilePath}'");

          m_fileListener = newListener;
          newListener = null;
        }

        // The old file is closed outside m_fileListenerLock, so callers waiting on the lock are
        // not held up by the flush and close.
        if (oldListener != null)
        {
          // The event fires only after the file is closed. Handlers that move or compress the
          // file therefore never meet a file that is still open.
          string oldFilePath = oldListener.FilePath;
          UnmonitorAndCloseFileListener(oldListener);

          OnFileAvailableForArchiving(oldFilePath);
        }
      }
      catch (Exception ex)
      {
        // Failures are traced and not rethrown, because this runs from a size-monitor callback as
        // well as from a command.
        m_ownTrace.TraceEvent(TraceEventType.Error, 0, "BeginNewLogFile failed with: {0}", ex);

        // A new file that never took over the output is no longer monitored, and is closed.
        UnmonitorAndCloseFileListener(newListener);
      }
    }

    /// <summary>
    /// The null-conditional call makes rotation work with no subscribers.
    /// </summary>
    private void OnFileAvailableForArchiving(string oldFilePath)
    {
      FileAvailableForArchiving?.Invoke(this, new FileCanBeArchivedEventArgs(oldFilePath));
    }

    /// <summary>
    /// A null extraLogfileIdentifier concatenates as empty, so LogName then equals the executable
    /// name. Each directory is created only if missing. A failure is written to the console, and it
    /// is rethrown only when unhandled exceptions are set to terminate the process. Otherwise
    /// initialisation continues.
    /// </summary>
    public void EarlyInit(string baseLogFileDir, string currentLogFileDir, string extraLogfileIdentifier = null)
    {
      LogName = ProcessUtil.ExecutableName + extraLogfileIdentifier;
      m_baseLogFileDir = baseLogFileDir;
      m_currentLogFileDir = currentLogFileDir;

      if (!Directory.Exists(m_baseLogFileDir))
      {
        try
        {
          Directory.CreateDirectory(m_baseLogFileDir);
        }
        catch (Exception ex)
        {
          Console.WriteLine($"SeveritySetter could not create log directory with: {ex}");
          if (ProcessUtil.UnhandledExceptionsTerminateProcess)
          {
            throw;
          }
        }
      }

      // Checked and created separately from the base directory, so a failure there does not skip
      // this attempt unless it was rethrown.
      if (!Directory.Exists(m_currentLogFileDir))
      {
        try
        {
          Directory.CreateDirectory(m_currentLogFileDir);
        }
        catch (Exception ex)
        {
          Console.WriteLine($"SeveritySetter could not create log directory with: {ex}");
          if (ProcessUtil.UnhandledExceptionsTerminateProcess)
          {
            throw;
          }
        }
      }
    }

    /// <summary>
    /// Needs EarlyInit first, because the file path is combined with m_currentLogFileDir. The file
    /// writer joins the multi-writer before the console listener replaces the early one. The own
    /// trace is added last; since m_early is false by then, it gets the console listener directly
    /// in Add.
    /// </summary>
    public void LateInit(MultiWriter multiWriter)
    {
      m_multiWriter = multiWriter;

      lock (m_fileListenerLock)
      {
        m_fileListener = CreateFileListenerAndMonitor(false);
        m_multiWriter.AddWriter(m_fileListener.Writer);
      }

      lock (m_addLock)
      {
        // Taking m_addLock again inside the called methods works because C# lock is reentrant on
        // the same thread.
        CreateConsoleTraceListenerAndRemoveEarlyListener();

        AddOwnTrace();
      }
    }

    /// <summary>
    /// Returns true once the trace is registered and its listeners are attached. A duplicate name
    /// makes Dictionary.Add throw. That is traced and returns false, or is rethrown when unhandled
    /// exceptions terminate the process.
    /// </summary>
    public bool Add(TraceSource trace)
    {
      PriroraAssert.Assert(trace != null);

      bool success = false;
      try
      {
        lock (m_addLock)
        {
          m_traces.Add(trace.Name, trace);

          if (ConsoleListener != null)
          {
            trace.Listeners.Add(ConsoleListener);
          }

          if (m_early && m_earlyListener != null)
          {
            trace.Listeners.Add(m_earlyListener);
          }

          success = true;

          // Runs after registration so remembered command levels win over the trace's own initial
          // level.
          SetSourceLevelBasedOnTerminalCommands(trace);
        }
      }
      catch (Exception exception)
      {
        m_ownTrace.TraceEvent(TraceEventType.Error, 0, "Could not add trace {0} with exception {1}", trace.Name, exception);
        if (ProcessUtil.UnhandledExceptionsTerminateProcess)
        {
          throw;
        }
      }

      return success;
    }

    /// <summary>
    /// Clears every listener on the trace, console and early ones included, whether or not its name
    /// was registered. Only ArgumentNullException is caught.
    /// </summary>
    public bool Remove(TraceSource trace)
    {
      PriroraAssert.Assert(trace != null);
      bool success = false;
      try
      {
        lock (m_addLock)
        {
          success = m_traces.Remove(trace.Name);
          trace.Listeners.Clear();
        }
      }
      catch (ArgumentNullException exception)
      {
        m_ownTrace.TraceEvent(TraceEventType.Error, 0, "Could not remove trace {0} with exception {1}", trace.Name, exception);
      }
      return success;
    }

    private void AddOwnTrace()
    {
      Add(m_ownTrace);
    }

    /// <summary>
    /// Flips m_early and swaps listeners under the same lock Add uses, so no trace registered
    /// concurrently ends up with the early listener. Only the listener is detached here; the
    /// buffered stream stays for DumpEarlyTraceInfo.
    /// </summary>
    private void CreateConsoleTraceListenerAndRemoveEarlyListener()
    {
      lock (m_addLock)
      {
        m_early = false;

        ConsoleListener = new SeverityConsoleTraceListener { Name = "Severity" };

        foreach (var kvp in m_traces)
        {
          kvp.Value.Listeners.Add(ConsoleListener);

          if (m_earlyListener != null)
          {
            kvp.Value.Listeners.Remove(m_earlyListener);
          }
        }
      }
    }

    /// <summary>
    /// Must follow LateInit, because the text goes to ConsoleListener. The listener and stream are
    /// dropped under the lock, so a second call writes nothing. The console write happens outside
    /// the lock.
    /// </summary>
    public void DumpEarlyTraceInfo()
    {
      try
      {
        string earlyTraceString = null;

        lock (m_addLock)
        {
          if (m_earlyMemoryStream != null)
          {
            earlyTraceString = Encoding.UTF8.GetString(m_earlyMemoryStream.ToArray());
          }

          m_earlyListener = null;
          m_earlyMemoryStream = null;
        }

        if (earlyTraceString != null)
        {
          ConsoleListener.Write(earlyTraceString);
        }
      }
      catch (Exception exception)
      {
        m_ownTrace.TraceEvent(TraceEventType.Error, 0, "Error dumping early trace info was {0}", exception);
        if (ProcessUtil.UnhandledExceptionsTerminateProcess)
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Only the first three characters are compared, so "VERBOSE", "VERB" and "VERx" all give
    /// Verbose. Callers upper-case the text first. A name shorter than three characters, such as
    /// "ER", falls to the default branch. On failure it prints the valid levels, leaves sourceLevel
    /// at Off and returns false.
    /// </summary>
    private static bool StringToSourceLevel(string levelName, out SourceLevels sourceLevel)
    {
      if (levelName.Length > 3)
      {
        levelName = levelName.Substring(0, 3);
      }

      bool valid = true;
      sourceLevel = SourceLevels.Off;

      switch (levelName)
      {
        case "ACT":
          sourceLevel = SourceLevels.ActivityTracing;
          break;
        case "ALL":
          sourceLevel = SourceLevels.All;
          break;
        case "CRI":
          sourceLevel = SourceLevels.Critical;
          break;
        case "ERR":
          sourceLevel = SourceLevels.Error;
          break;
        case "INF":
          sourceLevel = SourceLevels.Information;
          break;
        case "OFF":
          sourceLevel = SourceLevels.Off;
          break;
        case "VER":
          sourceLevel = SourceLevels.Verbose;
          break;
        case "WAR":
          sourceLevel = SourceLevels.Warning;
          break;
        default:
          Console.WriteLine("Unrecognised trace level.");
          ShowLevelsCmd();
          valid = false;
          break;
      }

      return valid;
    }

    private void ShowCmd(UserArgumentValues args)
    {
      // Lock to the add operation so that (SETNAME) operations won't change the value of a trace source
      // while we're accessing stuff like console or file listener
      lock (m_addLock)
      {
        // The keys are copied so the list can be filtered and sorted independently of the
        // dictionary.
        IEnumerable<string> traceNames = m_traces.Keys.ToList();
        if (args.GetValueForArgument("ShowFilter", out string filterString) && !string.IsNullOrEmpty(filterString))
        {
          // Case-insensitive substring match, for example "net" selects both "NetIO" and
          // "EthernetDriver".
          traceNames = traceNames.Where(name => name.ToLower(CultureInfo.CurrentCulture).Contains(filterString.ToLower(CultureInfo.CurrentCulture))).ToList();
        }

        if (!traceNames.Any())
        {
          Console.WriteLine("No traces found.");
          return;
        }

        args.GetBoolValueForArgument("ListListeners", out bool listListeners);

        // Pads names to the longest shown name so the level column lines up; with "Net" and
        // "Database" every name is padded to 8.
        int padAmount = traceNames.Select(name => name.Length).Max();

        foreach (var name in traceNames.OrderBy(traceName => traceName))
        {
          TraceSource trace = m_traces[name];

          if (trace is FilterableSeverityTraceSource filterable && !string.IsNullOrEmpty(filterable.FiltersDisplay))
          {
            Console.WriteLine("{0} Level {1} {2}, Filters: {3}", name.PadRight(padAmount), trace.Switch.Level,
              trace.Listeners.Contains(ConsoleListener) ? "-> To console" : "", filterable.FiltersDisplay);
          }
          else
          {
            Console.WriteLine("{0} Level {1} {2}", name.PadRight(padAmount), trace.Switch.Level,
              trace.Listeners.Contains(ConsoleListener) ? "-> To console" : "");
          }

          if (listListeners)
          {
            foreach (TraceListener listener in trace.Listeners)
            {
              Console.WriteLine(" {0} {1}", listener, listener.Name);
            }
            Console.WriteLine();
          }
        }
      }
    }

    private static void ShowLevelsCmd()
    {
      Console.WriteLine("Valid levels are (in order of least to greatest verbosity):");
      Console.WriteLine("    OFF             - Does not allow any events through.");
      Console.WriteLine("    CRItical        - Allows only Critical events through.");
      Console.WriteLine("    ERRor           - Allows Critical and Error events through.");
      Console.WriteLine("    WARning         - Allows Critical, Error, and Warning events through.");
      Console.WriteLine("    INFormation     - Allows Critical, Error, Warning, and Information events through.");
      Console.WriteLine("    VERbose         - Allows Critical, Error, Warning, Information, and Verbose events through.");
      Console.WriteLine("    ALL             - Allows all events through.");
      Console.WriteLine("The following is a special level, for tracing the state of an operation:");
      Console.WriteLine("    ACTivityTracing - Allows the Stop, Start, Suspend, Transfer, and Resume events through.");
    }

    /// <summary>
    /// Reads the trace name lower-cased and the level upper-cased. An optional boolean follows, and
    /// it defaults to true when the line ends. All tokens are consumed even when the level is
    /// invalid and false is returned.
    /// </summary>
    private bool GetTraceNameLevelAndConsoleListenerAdd(out string traceName, out SourceLevels newSourceLevel, out bool addConsoleListener)
    {
      traceName = Singleton<Interp>.Instance.GetToken().ToLower(CultureInfo.CurrentCulture);
      string levelString = Singleton<Interp>.Instance.GetToken().ToUpper(CultureInfo.CurrentCulture);

      addConsoleListener = true;
      if (!Singleton<Interp>.Instance.EndOfLine())
      {
        addConsoleListener = Singleton<Interp>.Instance.GetBoolean();
      }

      if (StringToSourceLevel(levelString, out newSourceLevel))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Matches one trace by case-insensitive exact name. A found trace gets the console listener at
    /// most once and the new level, and nothing is remembered. An unknown name is stored in
    /// m_setInfo instead.
    /// </summary>
    private void SetCmd()
    {
      if (GetTraceNameLevelAndConsoleListenerAdd(out string traceName, out SourceLevels newSourceLevel, out bool addConsoleListener))
      {
        lock (m_addLock)
        {
          var kvp = m_traces.FirstOrDefault(pair => pair.Key.ToLower(CultureInfo.CurrentCulture).Equals(traceName, StringComparison.Ordinal));
          if (kvp.Key != null)
          {
            TraceSource trace = kvp.Value;
            if (addConsoleListener && !trace.Listeners.Contains(ConsoleListener))
            {
              trace.Listeners.Add(ConsoleListener);
            }
            trace.Switch.Level = newSourceLevel;
            Console.WriteLine(String.Format("Set {0} to {1}{2}", trace.Name, newSourceLevel,
                              addConsoleListener ? " and added console listener" : ""));
          }
          else
          {
            Console.WriteLine(String.Format(
              "Trace not found in the list of {0} traces. Level will be applied if trace is added later.",
              m_traces.Count));
            lock (m_setInfo)
            {
              // An unknown name is remembered by its lower-cased form.
              // SetSourceLevelBasedOnTerminalCommands applies it when a trace with that exact name
              // is added later.
              m_setInfo[traceName] = newSourceLevel;
            }
          }
        }
      }
    }

    /// <summary>
    /// The substring is remembered before any matching, so it also applies to traces added later,
    /// even when some current ones match. Matching is an ordinal Contains on the lower-cased name.
    /// A level given as "VER" and the name "net" therefore changes "NetIO" and "EthernetDriver".
    /// </summary>
    private void SetNameCmd()
    {
      if (GetTraceNameLevelAndConsoleListenerAdd(out string traceName, out SourceLevels newSourceLevel, out bool addConsoleListener))
      {
        lock (m_setNameInfo)
        {
          m_setNameInfo[traceName] = newSourceLevel;
        }

        lock (m_addLock)
        {
          bool found = false;
          foreach (var kvp in m_traces.Where(pair => pair.Key.ToLower(CultureInfo.CurrentCulture).Contains(traceName)))
          {
            TraceSource trace = kvp.Value;
            if (addConsoleListener && !trace.Listeners.Contains(ConsoleListener))
            {
              trace.Listeners.Add(ConsoleListener);
            }
            trace.Switch.Level = newSourceLevel;
            found = true;
            Console.WriteLine(String.Format("Set {0} to {1}{2}", trace.Name, newSourceLevel,
                              addConsoleListener ? " and added console listener" : ""));
          }
          if (!found)
          {
            Console.WriteLine(String.Format(
              "No matching traces found in the list of {0} traces. Level will be applied if traces are added later.",
              m_traces.Count));
          }
        }
      }
    }

    /// <summary>
    /// The SETName entries are applied first and the SET entries second, so an exact SET overrides
    /// a substring match. With SETName "net" WAR and SET "netio" VER, a trace added as "NetIO" ends
    /// at Verbose.
    /// </summary>
    private void SetSourceLevelBasedOnTerminalCommands(TraceSource trace)
    {
      lock (m_setNameInfo)
      {
        foreach (KeyValuePair<string, SourceLevels> kvp in m_setNameInfo)
        {
          if (trace.Name.ToLower(CultureInfo.CurrentCulture).Contains(kvp.Key))
          {
            trace.Switch.Level = kvp.Value;
          }
        }
      }
      lock (m_setInfo)
      {
        foreach (KeyValuePair<string, SourceLevels> kvp in m_setInfo)
        {
          if (trace.Name.ToLower(CultureInfo.CurrentCulture).Equals(kvp.Key, StringComparison.Ordinal))
          {
            trace.Switch.Level = kvp.Value;
          }
        }
      }
    }

    /// <summary>
    /// Changes only the traces registered now and remembers nothing. A trace added later keeps its
    /// own level unless a SET or SETName entry matches it.
    /// </summary>
    private void SetAllCmd()
    {
      string levelString = Singleton<Interp>.Instance.GetToken().ToUpper(CultureInfo.CurrentCulture);

      bool addConsoleListener = true;
      if (!Singleton<Interp>.Instance.EndOfLine())
      {
        addConsoleListener = Singleton<Interp>.Instance.GetBoolean();
      }

      if (!StringToSourceLevel(levelString, out SourceLevels newSourceLevel))
      {
        return;
      }

      lock (m_addLock)
      {
        foreach (TraceSource trace in m_traces.Values)
        {
          if (addConsoleListener && !trace.Listeners.Contains(ConsoleListener))
          {
            trace.Listeners.Add(ConsoleListener);
          }

          trace.Switch.Level = newSourceLevel;
        }
      }

      Console.WriteLine("Set all traces to {0}{1}", newSourceLevel, addConsoleListener ? " and added console listener" : "");
    }

    /// <summary>
    /// Sets an EventTypeFilter on the console listener, which limits what reaches the console from
    /// every trace whatever each trace's own switch level is. Needs LateInit to have created the
    /// listener.
    /// </summary>
    private void SetConCmd()
    {
      string levelString = Singleton<Interp>.Instance.GetToken().ToUpper(CultureInfo.CurrentCulture);

      if (!StringToSourceLevel(levelString, out SourceLevels newSourceLevel))
      {
        return;
      }

      ConsoleListener.Filter = new EventTypeFilter(newSourceLevel);

      Console.WriteLine("Set console trace listener to {0}", newSourceLevel);
    }

    /// <summary>
    /// Reports a level only once an EventTypeFilter has been set; before SETCon or before LateInit
    /// it prints the not-found message.
    /// </summary>
    private void ShowConCmd()
    {
      if (ConsoleListener?.Filter is EventTypeFilter filter)
      {
        Console.WriteLine("Console trace listener Level {0}", filter.EventType);
      }
      else
      {
        Console.WriteLine("Console trace listener not found");
      }
    }

    /// <summary>
    /// Attaches the console listener to one trace found by case-insensitive exact name, without
    /// changing its level.
    /// </summary>
    private void ListenCmd()
    {
      string traceName = Singleton<Interp>.Instance.GetToken().ToLower(CultureInfo.CurrentCulture);

      lock (m_addLock)
      {
        var kvp = m_traces.FirstOrDefault(pair => pair.Key.ToLower(CultureInfo.CurrentCulture).Equals(traceName, StringComparison.Ordinal));
        if (kvp.Key != null)
        {
          TraceSource trace = kvp.Value;
          if (!trace.Listeners.Contains(ConsoleListener))
          {
            trace.Listeners.Add(ConsoleListener);
          }
          Console.WriteLine("Added console trace listener to {0}", trace.Name);
        }
        else
        {
          Console.WriteLine("Trace not found");
        }
      }
    }

    /// <summary>
    /// With no argument it detaches the console listener from every trace. Only listener
    /// collections change, so enumerating the dictionary keys stays valid. With a name it reports
    /// removal even if the listener was not attached.
    /// </summary>
    private void UnlistenCmd()
    {
      lock (m_addLock)
      {
        if (Singleton<Interp>.Instance.EndOfLine())
        {
          foreach (string name in m_traces.Keys.Where(name => m_traces[name].Listeners.Contains(ConsoleListener)))
          {
            m_traces[name].Listeners.Remove(ConsoleListener);
          }

          Console.WriteLine("Removed console trace listener from all traces");
        }
        else
        {
          string traceName = Singleton<Interp>.Instance.GetToken().ToLower(CultureInfo.CurrentCulture);

          var kvp = m_traces.FirstOrDefault(pair => pair.Key.ToLower(CultureInfo.CurrentCulture).Equals(traceName, StringComparison.Ordinal));
          if (kvp.Key != null)
          {
            TraceSource trace = kvp.Value;
            if (trace.Listeners.Contains(ConsoleListener))
            {
              trace.Listeners.Remove(ConsoleListener);
            }
            Console.WriteLine("Removed console trace listener from " + trace.Name);
          }
          else
          {
            Console.WriteLine("Trace not found");
          }
        }
      }
    }

    /// <summary>
    /// The trace is looked up under m_addLock, but the filters are applied after the lock is
    /// released.
    /// </summary>
    private void SetFilters(UserArgumentValues args)
    {
      args.GetValueForArgument(TraceNameArgument, out string traceName);
      bool matchWholeWord = args.ArgumentIsPresent(MatchWholeWordArgument);

      KeyValuePair<string, TraceSource> kvp;
      lock (m_addLock)
      {
        kvp = m_traces.FirstOrDefault(pair => pair.Key.ToLower(CultureInfo.CurrentCulture).Equals(traceName.ToLower(CultureInfo.CurrentCulture), StringComparison.Ordinal));
      }

      if (kvp.Value == null)
      {
        Console.WriteLine("Failed to find trace source: " + traceName);
        return;
      }

      args.GetValueForArgument(SetFiltersArgument, out string filtersString);

      // Split(' ') keeps empty strings for repeated spaces, so "a  b" yields "a", "", "b". The
      // HashSet drops duplicate filter strings.
      HashSet<string> filters = new HashSet<string>(filtersString.Split(' '));

      if (kvp.Value is FilterableSeverityTraceSource filterableTrace)
      {
        Console.WriteLine("Setting filters for " + kvp.Key + " to the following: " + filtersString);
        filterableTrace.SetFilters(filters, matchWholeWord);
      }
      else
      {
        Console.WriteLine("Trace source " + kvp.Key + " is not filterable. Use FilterableSeverityTraceSource instead.");
      }
    }

    /// <summary>
    /// These names are used both when the SETFilters arguments are declared in the constructor and
    /// when SetFilters reads them, so each pair must stay identical.
    /// </summary>
    private const string SetFiltersArgument = "SetFilters";
    private const string TraceNameArgument = "TraceName";
    private const string MatchWholeWordArgument = "MatchWholeWord";
  }
}
