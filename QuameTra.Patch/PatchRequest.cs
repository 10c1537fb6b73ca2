namespace QuameTra.Patch;

/// <summary>Inputs for patching one file.</summary>
/// <param name="Source">Location of the target file.</param>
/// <param name="Target">Signature of the version to produce.</param>
/// <param name="ExpectedSha256">SHA-256 of the target bytes.</param>
/// <param name="TempPath">Scratch file the target is assembled in.</param>
/// <param name="OldPath">Path of the existing old version of the file.</param>
public sealed record PatchRequest(Uri Source, FileSignature Target, byte[] ExpectedSha256, string TempPath, string OldPath);
