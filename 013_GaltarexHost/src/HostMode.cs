namespace Galtarex.Host;

/// <summary>
/// What one host process does, chosen by <see cref="HostOptions.Parse"/>. None is the default:
/// no mode flag was given (or an option error stopped parsing), and Main prints the usage.
/// </summary>
public enum HostMode
{
    None,
    Help,
    Version,
    Smoke,
    Run,
    Serve,
    Battlefield,
    PublicWorker,
    CertifyScenario,
    ListScenarios,
    Validate,
}
