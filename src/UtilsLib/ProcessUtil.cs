using System.Reflection;

namespace PRIRORA.UtilsLib
{
  public static class ProcessUtil
  {
    public static string ExecutableName { get; } = Assembly.GetEntryAssembly()?.GetName().Name;

#if DEBUG
    public static string BuildType { get; } = "Debug";
#else
    public static string BuildType { get; } = "Release";
#endif

    public static bool UnhandledExceptionsTerminateProcess { get; set; }
  }
}
