/*
 * The start: makes the game's world, loads the plug-in as the mod loader does, then runs the
 * player's actions from standard input, one a line, until it ends.
 */
using System;
using System.Globalization;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var host = new Host();
            host.Load();
            string line;
            while ((line = Console.ReadLine()) != null) host.Run(line, Console.Out);
        }
    }
}
