/*
 * Turkish and English text are required; German is optional and defaults to null.
 */
namespace QuameTra.Manifest;

public sealed record LocalizedText(string Tr, string En, string? De = null);
