/*
 * Page object for the Input Arcade navigation entry, carrying its shell.
 */
namespace KeyPulse.App.ViewModels;

public sealed record ArcadePageModel(ShellViewModel Shell);
