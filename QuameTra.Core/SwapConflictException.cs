namespace QuameTra.Core;

/// <summary>
/// A process could not be taken over because its executable is locked.
/// </summary>
public sealed class SwapConflictException(string message) : Exception(message);
