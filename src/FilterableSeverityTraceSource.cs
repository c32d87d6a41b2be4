using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace PRIRORA.Severity
{
  public class FilterableSeverityTraceSource : SeverityTraceSource
  {
    private HashSet<string> m_filters = new HashSet<string>();
    private bool m_matchWholeWord;

    public FilterableSeverityTraceSource(string name)
      : base(name)
    {
    }

    public string FiltersDisplay => string.Join(" ", m_filters);

    /// <summary>
    /// Empty strings are dropped; with none left, filtering is off.
    /// </summary>
    public void SetFilters(HashSet<string> filters, bool matchWholeWord)
    {
      m_matchWholeWord = matchWholeWord;
      m_filters = new HashSet<string>(filters.Where(filter => filter.Length > 0));
    }

    /// <summary>
    /// Stands in for TraceSource.TraceEvent, which is not virtual. A message that contains none of
    /// the filters is dropped.
    /// </summary>
    public new void TraceEvent(TraceEventType eventType, int id, string message)
    {
      HashSet<string> filters = m_filters;
      if (filters.Count == 0 || filters.Any(filter => Matches(message, filter)))
      {
        base.TraceEvent(eventType, id, message);
      }
    }

    private bool Matches(string message, string filter)
    {
      if (m_matchWholeWord)
      {
        return Regex.IsMatch(message, @"(?<!\w)" + Regex.Escape(filter) + @"(?!\w)");
      }

      return message.Contains(filter);
    }
  }
}
