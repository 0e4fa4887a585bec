/*
 * Prints Shim's executable path and whether Shim reports a ClickOnce network deployment.
 */
namespace Alravik.Examples
{
    public static class ShimExample
    {
        public static void Run(string[] args)
        {
            Console.WriteLine("ExecutablePath: " + Shim.Application.ExecutablePath);
            Console.WriteLine("IsNetworkDeployed: " + Shim.ClickOnce.IsNetworkDeployed());
        }
    }
}
