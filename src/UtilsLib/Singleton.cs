using System;

namespace PRIRORA.UtilsLib
{
  /// <summary>
  /// One instance of T per process, made on first use.
  /// </summary>
  public class Singleton<T> where T : new()
  {
    private static readonly Lazy<T> m_instance = new Lazy<T>(() => new T());

    public static T Instance => m_instance.Value;
  }
}
