/*
 * Immutable record of a running process's id, name and path.
 */
namespace QuanoNix.Models;

public sealed record RunningProcess(int Id, string Name, string Path);
