// Namespaces that the files use across each other without a using of their own.
global using PelriTo.Client.Shared;
global using PelriTo.Local;
global using PelriTo.Server;
global using PelriTo.Server.Models.Vault;
global using PelriTo.Server.Services;
global using PelriTo.Server.Services.Backup;
global using PelriTo.Server.Services.Vault;
global using QuadaLix;
global using QuadaLix.App.UI.PelriTo;
global using QuadaLix.Controls.Pages;
global using QuadaLix.UI;
global using QuadaLix.UI.Forms;
global using QuadaLix.Kernel;
global using SelvaVel.License;

// Namespaces that some files name in a using and that hold nothing of their own.
namespace PelriTo.Server.Domain.Vault { }
namespace PelriTo.Server.Logging { }
namespace PelriTo.Server.Models { }
namespace PelriTo.Server.Models.Shared { }
namespace PelriTo.Server.Navigation { }
namespace PelriTo.Server.Services.Integrity { }
namespace PelriTo.Server.Services.Phone { }
namespace PelriTo.Server.Shell { }
namespace PelriTo.Server.Storage { }
namespace PelriTo.Server.Update { }
namespace QuadaLix.Services { }
