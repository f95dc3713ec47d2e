// Stand-in entry point: `shell`, `receiver` or `portal`, each a stand-in for a program that is not
// in this repository (see README.md). No argument runs the shell, as Velopack restarts it after an
// update.
using Sender.Desktop.Stubs;

return args.FirstOrDefault() switch
{
    "shell" => Shell.Run(args[1..]),
    null => Shell.Run([]),
    "receiver" => await ReceiverStandIn.RunAsync(args[1..]),
    "portal" => await PortalStandIn.RunAsync(args[1..]),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("usage: stubs [shell [--ui-test]]");
    Console.Error.WriteLine("       stubs receiver --ip 127.0.0.N --name NAME [--id ID] [--pin PIN] [--multi] [--resolution WxH]");
    Console.Error.WriteLine("                      [--setup --wifi SSID:PASSWORD --portal URL]");
    Console.Error.WriteLine("       stubs portal --urls http://127.0.0.1:PORT --code CODE [--expired CODE] [--reports DIR]");
    return 2;
}
