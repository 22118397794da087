/*
 * Quota record reporting the unused fraction of its limit, clamped to 0–1.
 */
using System;

namespace App.Services
{
  public sealed record Quota(string Name, string Unit, double Used, double Limit)
  {
    public double Remaining
    {
      get
      {
        // A zero, negative or NaN limit reports nothing remaining.
        if (!(Limit > 0))
        {
          return 0;
        }
        return Math.Clamp((Limit - Used) / Limit, 0, 1);
      }
    }

    public int PercentRemaining => (int)Math.Round(Remaining * 100);
  }
}
