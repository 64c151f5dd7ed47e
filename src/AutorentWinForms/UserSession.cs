/*
 * Immutable record of the signed-in user's id, login, display name and role.
 */
namespace AutorentWinForms;

public sealed record UserSession(int UserId, string Login, string FullName, string Role);
