/*
 * Document kinds: Keys documents verify against root keys, all others against release keys.
 */
namespace QuameTra.Manifest;

public enum DocType { Manifest, Pointer, Catalog, Announcements, Keys }
