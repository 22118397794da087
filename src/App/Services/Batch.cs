/*
 * Batch record exposing computed size and weight totals.
 */
using System.Collections.Generic;

namespace App.Services
{
  public sealed record Batch(string Name, List<string> Tags, long BaseSize, long ExtraSize, int Priority, List<Shard> Shards)
  {
    public long TotalSize => BaseSize + ExtraSize;

    /// <summary>
    /// Three tags at priority 2 give weight 5.
    /// </summary>
    public int TotalWeight => Tags.Count + Priority;
  }
}
