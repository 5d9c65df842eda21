using System.Collections.Generic;

namespace DeadlockExtract;

/// <summary>
/// One hero to extract: its id (the cache folder and .dlm name), the mesh parts that get a
/// material key of their own, and the clips to keep. The writer compares both lists ignoring case.
/// </summary>
public sealed record HeroEntry(string Id, List<string> Split, List<string> Clips);
