using System;

namespace QuameTra.Core;

/// <summary>Adoption refused for a specific reviewed contract reason; carries the reason so the UI can show the right plain-language guidance.</summary>
public sealed class AdoptionRefusedException(AdoptionRefusal reason, string message) : Exception(message)
{
    /// <summary>
    /// Read-only, fixed at construction, so the reason shown always matches the one thrown.
    /// </summary>
    public AdoptionRefusal Reason { get; } = reason;
}
