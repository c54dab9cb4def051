// Stands in for the road-design host program: it creates each named subassembly class by name
// and calls it as the host does.
using System;
using System.Reflection;

namespace Host
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Assembly subassemblies = Assembly.Load("Subassembly");
            foreach (string name in args)
            {
                Type type = subassemblies.GetType("Subassembly." + name);
                if (type == null)
                {
                    Console.WriteLine("No subassembly class named " + name);
                    return 1;
                }
                object subassembly = Activator.CreateInstance(type);
                foreach (string call in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
                    type.GetMethod(call).Invoke(subassembly, null);
            }
            return 0;
        }
    }
}
