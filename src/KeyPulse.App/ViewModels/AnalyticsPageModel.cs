namespace KeyPulse.App.ViewModels;

/// <summary>Stable analytics snapshot shown by the WPF views.</summary>
public sealed record AnalyticsPageModel(string Section, ShellViewModel Shell);
