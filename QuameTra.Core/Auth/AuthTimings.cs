/*
 * Pairs two authentication timeouts; the default reuses HttpDocuments.Deadline for requests and
 * waits one minute for a lock.
 */
using System;
using System.Net.Http;

namespace QuameTra.Core.Auth;

public sealed record AuthTimings(
    TimeSpan Request,
    TimeSpan LockWait)
{
    public static readonly AuthTimings
        Default = new(
            Request: HttpDocuments.Deadline,
            LockWait: TimeSpan.FromMinutes(1));
}
