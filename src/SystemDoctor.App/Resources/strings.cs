#pragma warning disable CS8981 // the admin windows name it in lower case
namespace SystemDoctor.App.Resources;

/// <summary>
/// CS8981 warns about lower-case type names; the admin windows refer to this class by this exact
/// name.
/// </summary>
public static class strings
{
    public const string HelpFileLocationsOnly = "This window manages only the computer's help file locations.";
    public const string OperatorNoticePrefix = "Operator: ";
    /// <summary>
    /// Appended after an operator notice, so it begins with its own " · " separator.
    /// </summary>
    public const string HelpCredentialValidationSuffix = " · Windows checks this account's administrator rights when a help file location is changed; each one is backed up first.";
    public const string MachineRegistrationsOnly = "This window manages only the computer's machine registrations.";
    public const string MachineCredentialValidationSuffix = " · Windows checks this account's administrator rights when a machine registration is changed; each one is backed up first.";
}
