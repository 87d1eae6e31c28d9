namespace AlraRen.Engine.EaEnhancement;

/// <summary>One line of a portfolio check: its level ("ok", "warn", "error") and its text.</summary>
public sealed record DiagnosticItem(string Level, string Message);
