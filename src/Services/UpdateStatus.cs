/*
 * Three results of an update check: current, newer available or failed.
 */
namespace QuanoNix.Services;

public enum UpdateStatus { UpToDate, Available, Failed }
