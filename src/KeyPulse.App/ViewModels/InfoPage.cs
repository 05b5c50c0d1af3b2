/*
 * Immutable page content: eyebrow, title, description and its feature cards.
 */
namespace KeyPulse.App.ViewModels;

public sealed record InfoPage(
    string Eyebrow,
    string Title,
    string Description,
    IReadOnlyList<FeatureCard> Cards);
