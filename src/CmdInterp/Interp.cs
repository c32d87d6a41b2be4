using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIRORA.CmdInterp
{
  /// <summary>
  /// Runs typed lines: the first word names a level, the second a command of that level, and the
  /// command reads the rest of the line.
  /// </summary>
  public class Interp
  {
    private readonly List<CmdLevel> m_levels = new List<CmdLevel>();
    private string[] m_words = new string[0];
    private int m_nextWord;

    public void AddCmd(CmdLevel level)
    {
      m_levels.Add(level);
    }

    public void Execute(string line)
    {
      m_words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
      m_nextWord = 0;
      if (EndOfLine())
      {
        return;
      }

      string levelWord = GetToken();
      CmdLevel level = m_levels.FirstOrDefault(candidate => NameMatches(candidate.Name, levelWord));
      if (level == null)
      {
        Console.WriteLine("Known levels:");
        m_levels.ForEach(known => Console.WriteLine("  {0,-12} {1}", known.Name, known.Help));
        return;
      }

      string cmdWord = GetToken();
      Cmd cmd = level.Cmds.FirstOrDefault(candidate => NameMatches(candidate.Name, cmdWord));
      if (cmd == null)
      {
        Console.WriteLine("{0}: {1}", level.Name, level.Help);
        foreach (Cmd known in level.Cmds)
        {
          Console.WriteLine("  {0,-12} {1}", known.Name, known.Help);
          known.Arguments.ForEach(argument => Console.WriteLine("      {0,-16} {1}", argument.Usage, argument.Help));
        }
        return;
      }

      cmd.Run(this);
    }

    public string GetToken()
    {
      return EndOfLine() ? "" : m_words[m_nextWord++];
    }

    public bool EndOfLine()
    {
      return m_nextWord >= m_words.Length;
    }

    public bool GetBoolean()
    {
      return IsTrue(GetToken());
    }

    internal static bool IsTrue(string word)
    {
      return word.Equals("t", StringComparison.OrdinalIgnoreCase) || word.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A name matches its full form or its capital letters alone, in any case: "SHowLevels" is
    /// "showlevels" or "shl".
    /// </summary>
    private static bool NameMatches(string name, string word)
    {
      string capitals = new string(name.Where(char.IsUpper).ToArray());
      return word.Equals(name, StringComparison.OrdinalIgnoreCase) || word.Equals(capitals, StringComparison.OrdinalIgnoreCase);
    }
  }
}
