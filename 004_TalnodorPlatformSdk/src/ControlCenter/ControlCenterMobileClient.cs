/*
 * Defines the records that describe mobile control-center capabilities and the installed-manifest
 * snapshot a client reports.
 */
namespace Talnodor.Platform.Sdk.ControlCenter;
public sealed record ControlCenterMobileCapabilityEntry(string Key,string Method,string PathTemplate,string IntroducedIn,bool RequiresLiveManifest);
public sealed record ControlCenterMobileManifest(int SchemaVersion,string ManifestHash,string ControlCenterVersion,IReadOnlyList<string> Installed);
