/*
 * Immutable record holding a user's Id, Name, Email and Role, as LoginAsync returns it.
 */
namespace TalvoFen.Windows;

internal sealed record Account(string Id, string Name, string Email, string Role);
