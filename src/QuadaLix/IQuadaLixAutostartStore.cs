/*
 * Writes a tray command for a given executable path, or deletes it.
 */
using PelriTo.Server.Models.Vault;

namespace QuadaLix;

internal interface IQuadaLixAutostartStore
{
    void WriteTrayCommand(string executablePath);
    void Delete();
}
