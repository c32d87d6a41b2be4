using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIRORA.CmdInterp
{
  public class Cmd
  {
    private readonly Action m_handler;
    private readonly Action<UserArgumentValues> m_argumentsHandler;

    /// <summary>
    /// The handler reads the rest of the line itself, through the Interp.
    /// </summary>
    public Cmd(string name, string help, Action handler)
    {
      Name = name;
      Help = help;
      m_handler = handler;
    }

    /// <summary>
    /// The rest of the line is bound to the arguments before the handler runs.
    /// </summary>
    public Cmd(string name, string help, Action<UserArgumentValues> handler, params Argument[] arguments)
    {
      Name = name;
      Help = help;
      m_argumentsHandler = handler;
      Arguments.AddRange(arguments);
    }

    public string Name { get; }
    public string Help { get; }
    internal List<Argument> Arguments { get; } = new List<Argument>();

    internal void Run(Interp interp)
    {
      if (m_handler != null)
      {
        m_handler();
        return;
      }

      Dictionary<string, string> values = new Dictionary<string, string>();
      List<string> words = new List<string>();
      while (!interp.EndOfLine())
      {
        string word = interp.GetToken();
        SwitchArgument switchArgument = Arguments.OfType<SwitchArgument>().FirstOrDefault(candidate => word == "-" + candidate.Letter);
        if (switchArgument != null)
        {
          values[switchArgument.Name] = "";
        }
        else
        {
          words.Add(word);
        }
      }

      // The words go to the other arguments in their declared order, and the last of them takes
      // all the words left.
      List<Argument> positional = Arguments.Where(argument => !(argument is SwitchArgument)).ToList();
      for (int i = 0; i < positional.Count && i < words.Count; i++)
      {
        values[positional[i].Name] = i == positional.Count - 1 ? string.Join(" ", words.Skip(i)) : words[i];
      }

      m_argumentsHandler(new UserArgumentValues(values));
    }
  }
}
