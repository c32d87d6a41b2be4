using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PRIRORA.UtilsLib
{
  /// <summary>
  /// Checks the size of each monitored file about once a second, and calls its callback once,
  /// when the file is first found larger than its limit.
  /// </summary>
  public class FileSizeMonitor
  {
    private readonly Dictionary<string, (long MaxBytes, EventHandler Callback)> m_files = new Dictionary<string, (long MaxBytes, EventHandler Callback)>();
    // Held so that the timer is not collected.
    private readonly Timer m_timer;

    public FileSizeMonitor()
    {
      m_timer = new Timer(CheckFiles, null, 1000, 1000);
    }

    public void StartMonitoringFile(string filePath, long maxBytes, EventHandler callback)
    {
      lock (m_files)
      {
        m_files[filePath] = (maxBytes, callback);
      }
    }

    public void StopMonitoringFile(string filePath)
    {
      lock (m_files)
      {
        m_files.Remove(filePath);
      }
    }

    private void CheckFiles(object state)
    {
      List<EventHandler> callbacks;
      lock (m_files)
      {
        List<string> exceeded = m_files.Keys.Where(path => File.Exists(path) && new FileInfo(path).Length > m_files[path].MaxBytes).ToList();
        callbacks = exceeded.Select(path => m_files[path].Callback).ToList();
        exceeded.ForEach(path => m_files.Remove(path));
      }

      // The callbacks run outside the lock, so they may start or stop monitoring files.
      foreach (EventHandler callback in callbacks)
      {
        callback(this, EventArgs.Empty);
      }
    }
  }
}
