/*
 * Compiles a proxy assembly from a text template next to the host executable and calls into it
 * through reflection. The static constructor runs before any instance member. It compiles the
 * proxy DLL when it is missing or older than the template, then loads it, caches four method
 * handles and creates one proxy object. Every instance of this class shares that object, and its
 * public methods forward to it.
 */
using System;
using System.IO;
using System.Reflection;

namespace Subassembly
{
    internal class SidewalkWithBlvdFromROW
    {
        /// <summary>
        /// The single proxy object that all instances forward to. It stays null until
        /// InitializeMethods completes.
        /// </summary>
        private static System.Object _subassemblyProxy = null;
        private static System.Reflection.MethodInfo _DrawMethod = null;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
        private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;
        
        static SidewalkWithBlvdFromROW()
        {
            //Locate generated proxy DLL.
            string currentFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string proxyDllFile = Path.Combine(currentFolder, "79aef52f1f5c468aad8ceed4f17b2486_Proxy.dll");
            string appFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templateFilePath = Path.Combine(appFolder, "ProxyDllTemplate.tpl");

            //Check if we have to re-generate proxy DLL again.
            bool regenerateDll = false;
            // If the DLL and the template are both missing, this branch still asks for a rebuild,
            // so ReadAllText throws and the class fails to initialize.
            if (!File.Exists(proxyDllFile))
            {
                regenerateDll = true;
            }
            else if (File.Exists(templateFilePath))
            {
                DateTime proxyTime = File.GetLastWriteTime(proxyDllFile);
                DateTime templateTime = File.GetLastWriteTime(templateFilePath);
                // A DLL written before the template's last edit is rebuilt; equal timestamps keep
                // the existing DLL.
                if (proxyTime < templateTime)
                {
                    regenerateDll = true;
                }
            }
            else
            {
                //We have generated proxy DLL, but cannot find the template
                //file. Hence directly exit and use the generated proxy DLL.
                InitializeMethods(proxyDllFile);
                return;
            }

            //Generate proxy DLL.
            if (regenerateDll)
            {
                string proxyCodeContent = System.IO.File.ReadAllText(templateFilePath);
                // Replace substitutes every occurrence of each placeholder in the template text.
                proxyCodeContent = proxyCodeContent.Replace("%SubassemblyClassName_Proxy%", "SidewalkWithBlvdFromROW");
                proxyCodeContent = proxyCodeContent.Replace("%XamlFileName_Proxy%", "79aef52f1f5c468aad8ceed4f17b2486");
                proxyCodeContent = proxyCodeContent.Replace("%Version_Proxy%", "11.0.659.0");

                string systemWindowsForms = "System.Windows.Forms.dll";
                string csharplib = "Microsoft.CSharp.dll";
                string systemDll = "System.dll";
                // These are bare file names, which the compiler resolves from its own search
                // locations.
                string[] referencedAssemblies = { systemWindowsForms, csharplib, systemDll };
                
                //Delete the file if it exsits.
                if (File.Exists(proxyDllFile))
                {
                    // The old DLL is removed first, so a failed compile leaves no DLL and the next
                    // start tries to build it again.
                    File.Delete(proxyDllFile);
                }

                //Create the proxy DLL.
                CompileCodes(proxyCodeContent, referencedAssemblies, proxyDllFile);
            }

            //Initialize all methods.
            InitializeMethods(proxyDllFile);
        }
        
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw instead of returning null.
                Type proxyType = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.SidewalkWithBlvdFromROW", true);

                // GetMethod returns null when no public method has that name, and the matching
                // forwarding method then fails with a null reference.
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                
                // The proxy type needs a public parameterless constructor.
                _subassemblyProxy = System.Activator.CreateInstance(proxyType);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks the compiler to include debug information.
            System.CodeDom.Compiler.CompilerParameters cp = 
                new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
                
            // Produces a class library rather than an executable.
            cp.GenerateExecutable = false;

            using (Microsoft.CSharp.CSharpCodeProvider codeProvider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults cr = codeProvider.CompileAssemblyFromSource(cp, sourceCodes);
                if (cr.Errors.HasErrors)
                {
                    System.Text.StringBuilder errors = new System.Text.StringBuilder();
                    foreach (System.CodeDom.Compiler.CompilerError error in cr.Errors)
                        errors.AppendLine(error.ToString());
                    // Each compiler error is put on its own line of the exception message.
                    throw new ApplicationException( "Failed to compile assembly from source!" + errors.ToString());
                }
            }
        }
        
        public void Draw()
        {
            // Invoking with null arguments means the proxy method must take no parameters. Any
            // return value is discarded, and exceptions thrown inside the proxy arrive wrapped in
            // TargetInvocationException.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            // Forwards in the same way as Draw, with no arguments and the result discarded.
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            // Same forwarding pattern; the output parameters are not returned to the caller.
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            // Same forwarding pattern, using the handle cached by InitializeMethods.
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
