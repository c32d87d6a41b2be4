/*
 * Fans console text out to each held writer, so one Console.Out can feed both the terminal and a
 * log. Writers can be added or swapped while other threads write, because each add, swap, write
 * and flush locks the list.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PRIRORA.TermMan
{
  /// <summary>
  /// Writes everything it is given to each writer it holds.
  /// </summary>
  public class MultiWriter : TextWriter
  {
    private readonly List<TextWriter> m_writers = new List<TextWriter>();

    public override Encoding Encoding => Encoding.UTF8;

    public void AddWriter(TextWriter writer)
    {
      lock (m_writers)
      {
        m_writers.Add(writer);
      }
    }

    public void ReplaceWriter(TextWriter oldWriter, TextWriter newWriter)
    {
      lock (m_writers)
      {
        // The new writer takes the old one's position; if oldWriter is not held, IndexOf gives -1
        // and the list indexer throws ArgumentOutOfRangeException.
        m_writers[m_writers.IndexOf(oldWriter)] = newWriter;
      }
    }

    public override void Write(char value)
    {
      lock (m_writers)
      {
        m_writers.ForEach(writer => writer.Write(value));
      }
    }

    public override void Write(string value)
    {
      lock (m_writers)
      {
        m_writers.ForEach(writer => writer.Write(value));
      }
    }

    public override void Write(char[] buffer, int index, int count)
    {
      lock (m_writers)
      {
        m_writers.ForEach(writer => writer.Write(buffer, index, count));
      }
    }

    public override void Flush()
    {
      lock (m_writers)
      {
        m_writers.ForEach(writer => writer.Flush());
      }
    }
  }
}
