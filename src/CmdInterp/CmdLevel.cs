/*
 * Holds one level's commands; the interpreter picks a level by the first typed word, then takes
 * the first matching command here.
 */
using System.Collections.Generic;

namespace PRIRORA.CmdInterp
{
  public class CmdLevel
  {
    public CmdLevel(string name, string help)
    {
      Name = name;
      Help = help;
    }

    public string Name { get; }
    public string Help { get; }
    internal List<Cmd> Cmds { get; } = new List<Cmd>();

    public void AddCmd(Cmd cmd)
    {
      Cmds.Add(cmd);
    }
  }
}
