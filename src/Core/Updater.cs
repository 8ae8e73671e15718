/*
 * Defines the progress report and counters returned by an install.
 */
namespace Stencil.Core;

internal record Progress(string Stage, double Pct);

internal class InstallResult
{
    public string? BackupDir;
    public int BackedUp, KeptForeign, KeptMine, NewNotes;
}
