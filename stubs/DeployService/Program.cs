// Stands in for the sibling deploy product's service executable, which the agent's DeployRunner loads
// from the agent's Deploy folder. It is not run on its own: the agent loads DeployServiceRunner into
// an AppDomain through AppDomainIntegration.
using System;

namespace QuabeNix.DeployService;

static class Program
{
    static int Main()
    {
        Console.Error.WriteLine("DeployService.exe runs inside the agent (AllaLia.exe), which loads it from its Deploy folder.");
        return 1;
    }
}
