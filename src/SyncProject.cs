/*
 * Immutable record holding a project's Id, Name, Role and read-only WriteFolders list.
 */
namespace TalvoFen.Windows;

internal sealed record SyncProject(
    string Id,
    string Name,
    string Role,
    IReadOnlyList<string> WriteFolders);
