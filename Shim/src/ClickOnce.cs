/*
 * Reads an environment variable; only case-insensitive "true" reports network deployment, and an
 * unset variable yields false.
 */
using System;

namespace Shim
{
    public static class ClickOnce
    {
        public static bool IsNetworkDeployed()
        {
            return Environment.GetEnvironmentVariable("ClickOnce_IsNetworkDeployed")?.ToLower() == "true";
        }
    }
}
