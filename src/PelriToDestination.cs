using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PelriTo.Server.Models.Vault;
using SystemConsole = System.Console;
using DrawingColor = System.Drawing.Color;
using DrawingRectangle = System.Drawing.Rectangle;
using WinForms = System.Windows.Forms;

internal enum PelriToDestination
{
    Notes,
    People,
    Meetings,
    Tasks,
    Computers,
    Accounts,
    SettingsMaintenance
}
