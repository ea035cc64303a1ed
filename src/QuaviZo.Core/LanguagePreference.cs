/*
 * Wraps a language value in an immutable record; nothing here validates the string.
 */
namespace QuaviZo.Core;

public sealed record LanguagePreference(string Language);
