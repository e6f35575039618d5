/*
 * Two hive scopes; CurrentUser is the zero value and the default.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public enum RegistryHiveScope { CurrentUser, LocalMachine }
