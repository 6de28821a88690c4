/*
 * Steps of a one-click run: junk, registry, drivers, drive.
 */
namespace QuanoNix.Services;

public enum OneClickStep { Junk, Registry, Drivers, Drive }
