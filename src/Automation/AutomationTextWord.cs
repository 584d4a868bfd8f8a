/*
 * Pairs a word's text with its rectangle; the record compares both by value.
 */
namespace GaldaVio.Automation;

internal sealed record AutomationTextWord(string Text, AutomationRect Bounds);
