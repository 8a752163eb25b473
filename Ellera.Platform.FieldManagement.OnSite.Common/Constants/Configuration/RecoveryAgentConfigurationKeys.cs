using System.Diagnostics.CodeAnalysis;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;

/// <summary>
/// Configuration keys stored locally either in registry or live in a Field Configuration json-encoded file
/// against the Recovery Agent.
/// </summary>
[Serializable]
[SuppressMessage("Self-documenting enum values", "SA1602", Justification = "Self documenting enum value")]
public class RecoveryAgentConfigurationKeys : CommonConfigurationKeys;
