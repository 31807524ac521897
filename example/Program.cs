using System;
using Tekla.Warehouse.Common;

/// <summary>
/// Prints the folders and settings, and sets one setting when given KEY VALUE.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Entry point.
    /// </summary>
    /// <param name="args">Optional KEY VALUE; VALUE is passed as an int where it parses as one.</param>
    private static void Main(string[] args)
    {
        Console.WriteLine("LocalConfigurationPath: " + Settings.GetLocalConfigurationPath());
        Console.WriteLine("CommonConfigurationPath: " + Settings.GetCommonConfigurationPath());
        Console.WriteLine("LocalContentCollectionsPath: " + Settings.GetLocalContentCollectionsPath());
        Console.WriteLine("TempPath: " + Settings.GetTempPath());

        foreach (var key in new[] { "ServicePort", "LocalSitePort", "LocalSiteContent", "LogFile" })
        {
            Console.WriteLine(key + ": " + Settings.GetValue(key));
        }

        if (args.Length == 2)
        {
            Settings.SetValue(args[0], int.TryParse(args[1], out int number) ? number : (object)args[1]);
            Console.WriteLine(args[0] + ": " + Settings.GetValue(args[0]));
        }
    }
}
