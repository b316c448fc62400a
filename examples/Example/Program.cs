using System;
using RalvaVik.DataAccess.MeData;

namespace RalvaVik.DataAccess.Example
{
    class Program
    {
        /// <summary>
        /// With no arguments, opens the local driver; with a host and a port, opens that bridge.
        /// </summary>
        static void Main(string[] args)
        {
            HeciWrapper heci = args.Length == 2 ? new HeciWrapper(args[0], ushort.Parse(args[1])) : VproData.MeDriver;
            Console.WriteLine("Status: {0}", heci.Status);
            Console.WriteLine("Platform: {0}", heci.Platform);
            Console.WriteLine("Version: {0}", heci.GetVersion());
            if (args.Length == 0 && heci.Platform == HeciWrapper.IntelPlatform.IntelAMT)
            {
                Console.WriteLine("Client Control Mode allowed: {0}", CcmData.IsCcmAllowed);
            }
            heci.Dispose();
        }
    }
}
