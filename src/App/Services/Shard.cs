/*
 * Immutable shard record holding a name, size and rank.
 */
namespace App.Services
{
  public sealed record Shard(string Name, long Size, int Rank);
}
