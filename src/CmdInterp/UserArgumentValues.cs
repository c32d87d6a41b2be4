using System.Collections.Generic;

namespace PRIRORA.CmdInterp
{
  /// <summary>
  /// The values a typed line gave to a command's arguments.
  /// </summary>
  public class UserArgumentValues
  {
    private readonly Dictionary<string, string> m_values;

    internal UserArgumentValues(Dictionary<string, string> values)
    {
      m_values = values;
    }

    /// <summary>
    /// Returns whether the line gave the argument; the value is "" when it did not.
    /// </summary>
    public bool GetValueForArgument(string name, out string value)
    {
      if (!m_values.TryGetValue(name, out value))
      {
        value = "";
        return false;
      }
      return true;
    }

    public bool GetBoolValueForArgument(string name, out bool value)
    {
      bool present = GetValueForArgument(name, out string word);
      value = Interp.IsTrue(word);
      return present;
    }

    public bool ArgumentIsPresent(string name)
    {
      return m_values.ContainsKey(name);
    }
  }
}
