/*
 * Declares ToolStep, a record pairing a file and arguments with optional input.
 */
using System.IO;
using System.Windows;

namespace QuanoNix.Services;

public sealed record ToolStep(string File, string Arguments, string? Input = null);
