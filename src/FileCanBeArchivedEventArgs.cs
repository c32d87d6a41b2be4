/*
 * Carries the path of a log file passed to FileAvailableForArchiving handlers.
 */
using System;

namespace PRIRORA.Severity
{
  public class FileCanBeArchivedEventArgs : EventArgs
  {
    public FileCanBeArchivedEventArgs(string filePath)
    {
      FilePath = filePath;
    }

    public string FilePath { get; }
  }
}
