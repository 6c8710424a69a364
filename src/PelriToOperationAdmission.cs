/// <summary>
/// Enumerates four admission outcomes: Accepted, Busy, Cancelled and Disposed.
/// </summary>
internal enum PelriToOperationAdmission
{
    Accepted,
    Busy,
    Cancelled,
    Disposed
}
