/*
 * Startup entry kinds: Run and RunOnce keys, startup folders, 32-bit Run, Store apps.
 */
namespace QuanoNix.Services;

public enum StartupKind
{
    UserRun,
    MachineRun,
    UserRunOnce,
    MachineRunOnce,
    UserStartupFolder,
    MachineStartupFolder,
    MachineRun32,
    StoreApp
}
