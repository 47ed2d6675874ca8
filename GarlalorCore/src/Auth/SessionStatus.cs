/*
 * Holds the sign-in state as a plain string, with named instances for locked and anonymous and a
 * factory for authenticated.
 */
namespace Garlalor.Core.Auth;

/// <summary>画面に出すログイン状態。トークンそのものは含めない</summary>
public sealed record SessionStatus(string State, string? Name = null, string? Email = null)
{
    /// <summary>保存ファイルはあるが、このユーザーでは復号できない</summary>
    public static SessionStatus Locked { get; } = new("locked");

    /// <summary>
    /// Name and Email stay null here.
    /// </summary>
    public static SessionStatus Anonymous { get; } = new("anonymous");

    /// <summary>
    /// Only Name and Email are taken from the session.
    /// </summary>
    public static SessionStatus Authenticated(StoredSession session) => new("authenticated", session.Name, session.Email);
}
