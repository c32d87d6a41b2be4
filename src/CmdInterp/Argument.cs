/*
 * Describes the arguments a command takes, and each kind renders its own Usage form for the help
 * listing: <name> for mandatory, [name] for optional and -letter for a switch.
 */
namespace PRIRORA.CmdInterp
{
  public abstract class Argument
  {
    protected Argument(string name, string help)
    {
      Name = name;
      Help = help;
    }

    public string Name { get; }
    public string Help { get; }
    internal abstract string Usage { get; }
  }

  public class MandatoryArgument : Argument
  {
    public MandatoryArgument(string name, string help)
      : base(name, help)
    {
    }

    internal override string Usage => "<" + Name + ">";
  }

  public class OptionalArgument : Argument
  {
    public OptionalArgument(string name, string help)
      : base(name, help)
    {
    }

    internal override string Usage => "[" + Name + "]";
  }

  public class SwitchArgument : Argument
  {
    public SwitchArgument(char letter, string name, string help)
      : base(name, help)
    {
      Letter = letter;
    }

    public char Letter { get; }
    /// <summary>
    /// Cmd.Run finds a typed switch by comparing each word with this same dash-and-letter form.
    /// </summary>
    internal override string Usage => "-" + Letter;
  }
}
