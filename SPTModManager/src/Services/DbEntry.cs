namespace SPTModManager.Services;

public sealed partial record DbEntry(string Name, string RelativePath, bool IsFolder)
{
    /// <summary>
    /// The display text is the name alone, without the relative path.
    /// </summary>
    public override string ToString() => Name;
}
