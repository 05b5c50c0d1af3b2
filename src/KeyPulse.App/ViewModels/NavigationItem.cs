/*
 * One navigation entry: icon glyph, title and the page object shown.
 */
namespace KeyPulse.App.ViewModels;

public sealed record NavigationItem(string Glyph, string Title, object Page);
