// Stand-ins for what EdgeDriverSample needs outside itself, chosen by the first argument:
// "server DIR" is the driver download servers and the points-reporting site behind one local proxy
// (Server.cs); "driver --port=N" is the msedgedriver/chromedriver that the downloaded zips hold
// (Driver.cs). Built with FileVersion set to the installed Chromium's, this assembly also stands in
// for the installed chrome.exe and msedge.exe, whose file version is all the program reads.
namespace Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "server")
            {
                Server.Run(args[1]);
            }
            else if (args.Length > 0 && args[0] == "driver")
            {
                Driver.Run(args);
            }
            else
            {
                Console.Error.WriteLine("usage: Stubs server DIR | Stubs driver --port=N");
            }
        }
    }
}
