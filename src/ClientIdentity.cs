/*
 * Immutable record of a server name, nickname and identifier.
 */
namespace Zaldatro.Ts3VerificationHelper;

internal sealed record ClientIdentity(string ServerName, string Nickname, string Uuid);
