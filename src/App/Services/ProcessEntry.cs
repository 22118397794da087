namespace App.Services;

/// <summary>
/// One ranked process: its name, Id, the caption shown beside it and the value it is ranked on.
/// </summary>
public sealed record ProcessEntry(string Name, int Pid, string Caption, double Value)
{
    public string fng() => Name;

    public string fni() => Caption;

    /// <summary>The ranking value; entries are sorted on it in descending order.</summary>
    public double fnj() => Value;
}
