// Stand-in for the host program's proxy template: each method only reports the call.
namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        public void Draw()
        {
            Report("Draw");
        }

        public void GetLogicalNames()
        {
            Report("GetLogicalNames");
        }

        public void GetInputParameters()
        {
            Report("GetInputParameters");
        }

        public void GetOutputParameters()
        {
            Report("GetOutputParameters");
        }

        private static void Report(string call)
        {
            System.Console.WriteLine("%SubassemblyClassName_Proxy%." + call + " from %XamlFileName_Proxy%.xaml, version %Version_Proxy%");
        }
    }
}
