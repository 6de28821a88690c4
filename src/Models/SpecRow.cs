/*
 * One system spec line: a section, an item name and its value.
 */
namespace QuanoNix.Models;

public sealed record SpecRow(string Section, string Item, string Value);
