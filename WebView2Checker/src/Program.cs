/*
 * Checks for an installed WebView2 Runtime by asking CoreWebView2Environment for its browser
 * version, prints the outcome, and returns exit code 0 when a version string comes back and 1
 * otherwise.
 */
using System;
using Microsoft.Web.WebView2.Core;

namespace WebView2Checker
{
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (!string.IsNullOrEmpty(version))
                {
                    Console.WriteLine("WebView2 Runtime found. Version: " + version);
                    return 0; // Runtime found
                }
                else
                {
                    Console.WriteLine("WebView2 Runtime not found.");
                    return 1; // Runtime not found
                }
            }
            catch (Exception)
            {
                Console.WriteLine("WebView2 Runtime not found (exception).");
                return 1; // Runtime not found
            }
        }
    }
}
