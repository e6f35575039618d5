/*
 * Three subtree kinds; ContextMenu is the zero value and the default.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public enum RegistryTreeKind { ContextMenu, ComComponents, Uninstaller }
