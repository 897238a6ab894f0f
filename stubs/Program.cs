// Stand-in for the companion app's GarneRia.exe, which this project does not hold: it prints its
// working folder, then each environment variable it received as NAME=value, and exits.
using System;
using System.Collections;

internal static class Program
{
    static void Main()
    {
        Console.WriteLine(Environment.CurrentDirectory);
        foreach (DictionaryEntry item in Environment.GetEnvironmentVariables())
            Console.WriteLine(item.Key + "=" + item.Value);
    }
}
