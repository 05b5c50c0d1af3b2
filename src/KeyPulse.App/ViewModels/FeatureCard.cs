/*
 * Immutable title, description and stage text for one feature card.
 */
namespace KeyPulse.App.ViewModels;

public sealed record FeatureCard(string Title, string Description, string Stage);
