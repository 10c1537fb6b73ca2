/*
 * Declares the result codes for signing in, session handling and registration. AuthProblem.None is
 * its only no-problem value, and RegisterOutcome separates full success from creation without
 * sign-in.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuameTra.Manifest;

namespace QuameTra.Core.Auth;

public enum AuthProblem {
    None,
    SignedOut,
    Cancelled,
    Unreachable,
    RateLimited,
    Locked,
    Refused,
    StoreFailed,
    SignOutFailed,
    RevokePending,
    WrongCredentials
}

public enum RegisterOutcome {
    Created,
    EmailTaken,
    UsernameTaken,
    Invalid,
    RateLimited,
    Unreachable,
    CreatedSignInFailed,
    WebOnly
}
