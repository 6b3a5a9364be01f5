namespace OneMoreSync.Core.Storage;

/// <summary>The colour theme; stored as its number.</summary>
public enum AppTheme
{
    System,
    Light,
    Dark,
}
