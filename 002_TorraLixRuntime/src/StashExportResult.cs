namespace TorraLix.Runtime;

/// <summary>Result of a live export run - the full stash read plus the written files</summary>
public sealed record StashExportResult(
    bool Success,
    string Error,
    StashSnapshot? Snapshot,
    string DbPath,
    string JsonPath,
    string HtmlPath);
