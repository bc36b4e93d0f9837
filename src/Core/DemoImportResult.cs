/*
 * Reports the outcome of an import as imported, skipped and unreadable counts.
 */
namespace SealedGauntlet.Core;

public sealed record DemoImportResult(int Imported, int Skipped, int Unreadable);
