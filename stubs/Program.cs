// The stubs' start: `dotnet run --project stubs -- stun|router|web ...` runs one stand-in server on
// loopback until it is stopped. See the README.
namespace ASE.Stubs;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "stun": return await StunServer.Run(args[1..]);
            case "router": return await Router.Run(args[1..]);
            case "web": return await WebSite.Run(args[1..]);
            default:
                Console.Error.WriteLine("usage: ase-stubs stun|router|web [options]");
                return 2;
        }
    }
}
