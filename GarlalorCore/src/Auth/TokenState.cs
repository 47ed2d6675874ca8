namespace Garlalor.Core.Auth;

/// <summary>What the app currently knows about the stored token, without ever exposing the token.</summary>
public enum TokenState
{
    /// <summary>
    /// Declared first, so a default-initialised TokenState reads as Ready.
    /// </summary>
    Ready,
    SignedOut,
    Offline,
    Locked,
}
