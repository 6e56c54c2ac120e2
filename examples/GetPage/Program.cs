/*
 * Downloads the page at the URL given as the first argument and prints it to the console.
 */
using System;

namespace SolraVio.Examples
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.Write(WebBrowser.Instance().GetPage(args[0]));
        }
    }
}
