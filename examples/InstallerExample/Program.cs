// The installer's part: record terms consent and read or set Start on login, over the service pipe.
using QuariMex.Client;

switch (args)
{
    case ["consent"]:
        Console.WriteLine((await InstallerConsent.RecordAsync(LegalDocuments.Revision)).Outcome);
        return 0;
    case ["startup"]:
        Console.WriteLine(await InstallerStartup.ReadAsync());
        return 0;
    case ["startup", "on" or "off"]:
        Console.WriteLine(await InstallerStartup.SetAsync(args[1] == "on"));
        return 0;
    default:
        Console.Error.WriteLine("usage: InstallerExample consent | startup [on|off]");
        return 2;
}
