using Microsoft.Extensions.Logging;
using PelriTo.Server.Logging;
using PelriTo.Server.Models;
using PelriTo.Server.Services;
using PelriTo.Server.Services.Integrity;
using PelriTo.Server.Services.Phone;
using PelriTo.Server.Services.Vault;
using PelriTo.Server.Update;
using PelriTo.Server.Shell;

namespace PelriTo.Server;
internal sealed class PelriToResumeState
{
    private readonly IReadOnlyDictionary<PelriToDestination, long> _records;
    private readonly HashSet<PelriToDestination> _restored = new();

    internal PelriToResumeState(
        PelriToDestination? rememberedDestination,
        IReadOnlyDictionary<PelriToDestination, long> rememberedRecords)
    {
        RememberedDestination = rememberedDestination;
        _records = rememberedRecords;
    }

    internal static PelriToResumeState FromPreferences(PelriToPreferences preferences) => new(
        preferences.LastDestination,
        preferences.SelectedRecordsOrEmpty);

    internal PelriToDestination? RememberedDestination { get; }

    internal long? TakeRecordToRestore(PelriToDestination destination)
    {
        if (!_restored.Add(destination))
            return null;
        return _records.TryGetValue(destination, out long recordId) ? recordId : null;
    }

    internal static IReadOnlyList<PelriToDestination> RecordDestinations { get; } =
        [
            PelriToDestination.Notes,
            PelriToDestination.People,
            PelriToDestination.Meetings,
            PelriToDestination.Tasks,
            PelriToDestination.Computers,
            PelriToDestination.Accounts
        ];
}
