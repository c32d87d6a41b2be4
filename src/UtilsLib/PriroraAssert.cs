/*
 * Throws InvalidOperationException when the condition is false, in every build configuration.
 */
using System;

namespace PRIRORA.UtilsLib
{
  public static class PriroraAssert
  {
    public static void Assert(bool condition)
    {
      if (!condition)
      {
        throw new InvalidOperationException("Assertion failed.");
      }
    }
  }
}
