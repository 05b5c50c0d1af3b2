namespace KeyPulse.Core.Settings;

public interface ISettingsStore
{
    string? RecoveryNotice { get; }

    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
