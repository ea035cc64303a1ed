/*
 * Holds one flag saying whether autostart is enabled, as an immutable record.
 */
namespace QuaviZo.Core;

public sealed record AutostartSettings(bool Enabled);
