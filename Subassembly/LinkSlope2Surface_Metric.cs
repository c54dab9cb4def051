/*
 * Builds a proxy assembly on demand and forwards calls to it through reflection. The static
 * constructor decides whether the proxy DLL beside this assembly must be rebuilt from a template
 * found beside the host executable. When it must, the constructor fills in the template's
 * placeholders, compiles it with CodeDom and then loads it. The four cached method infos and the
 * shared proxy instance exist only after that load. Each public method invokes one cached method
 * on that single static object, so every instance of this class drives the same proxy.
 */
using System;

namespace Subassembly
{
    internal class LinkSlope2Surface_Metric
    {
        private static object _subassemblyProxy = null;
        private static System.Reflection.MethodInfo _DrawMethod = null;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
        private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

        /// <summary>
        /// Runs once per process. If the library exists but the template is missing, it loads the
        /// existing library as it is.
        /// </summary>
        static LinkSlope2Surface_Metric()
        {
            string sourceDLLPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The proxy DLL lives next to this assembly, while the template is looked up next to
            // the running executable, so the two paths can lie in different folders.
            string outputDLLPath = System.IO.Path.Combine(sourceDLLPath, "8f83dd93ae9d4f53b1b909078df8c866_Proxy.dll");
            string subasmComposer_AppDir = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string codesTemplatePath = System.IO.Path.Combine(subasmComposer_AppDir, "ProxyDllTemplate.tpl");
            bool needCompile = false;
            // A missing DLL always forces a compile; an existing one is rebuilt only when the
            // template was written later, e.g. DLL at 10:00 and template at 10:05 gives a rebuild.
            if (!System.IO.File.Exists(outputDLLPath))
                needCompile = true;
            else if(System.IO.File.Exists(codesTemplatePath))
            {
                System.DateTime dll_modifiedTime = System.IO.File.GetLastWriteTime(outputDLLPath);
                System.DateTime srcCodes_modifiedTime = System.IO.File.GetLastWriteTime(codesTemplatePath);
                if (dll_modifiedTime < srcCodes_modifiedTime)
                    needCompile = true;
            }
            else
            {
                // Proxy dll source code doesn't exist, can't compile (re-compile) 8f83dd93ae9d4f53b1b909078df8c866_Proxy.dll
                InitializeMethods(outputDLLPath);
                return;
            }

            if (needCompile)
            {
                string sourceCodes = System.IO.File.ReadAllText(codesTemplatePath);
                // Replace swaps every occurrence of the token, and a token absent from the
                // template leaves the text unchanged.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "LinkSlope2Surface_Metric");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "8f83dd93ae9d4f53b1b909078df8c866");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "11.0.659.0");
                string[] assembliesReferenced = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                if (System.IO.File.Exists(outputDLLPath))
                    System.IO.File.Delete(outputDLLPath);

                CompileCodes(sourceCodes, assembliesReferenced, outputDLLPath);
            }
            
            // Reached both after a rebuild and when the existing DLL is not older than the
            // template.
            InitializeMethods(outputDLLPath);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any load or lookup failure is thrown on, so the static constructor fails with it.
            try
            {
                var assembly = System.Reflection.Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw instead of returning null when the type is
                // absent, so typeobject is never null below.
                var typeobject = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.LinkSlope2Surface_Metric", true);
                // GetMethod by name alone returns null when no public method has that name and
                // throws AmbiguousMatchException when several overloads share it.
                _DrawMethod = typeobject.GetMethod("Draw");
                _GetLogicalNamesMethod = typeobject.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = typeobject.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = typeobject.GetMethod("GetOutputParameters");
                // Uses the public parameterless constructor; this one object serves every
                // forwarded call.
                _subassemblyProxy = System.Activator.CreateInstance(typeobject);
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Throws if the method info stays null, as it does when the type lacks the method.
        /// </summary>
        public void Draw()
        {
            // The null argument array means the target method must take no parameters.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information, and GenerateExecutable false makes
            // the output a library written to outputDLLPath.
            System.CodeDom.Compiler.CompilerParameters compilerParameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParameters.GenerateExecutable = false;
            using (Microsoft.CSharp.CSharpCodeProvider csCodeProvider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                //write to file as dll
                System.CodeDom.Compiler.CompilerResults compilerResults = csCodeProvider.CompileAssemblyFromSource(compilerParameters, sourceCodes);
                // Only errors abort; warnings alone keep the DLL. The error texts are joined, one
                // per line, into the exception message.
                if (compilerResults.Errors.HasErrors)
                {
                    System.Text.StringBuilder errors = new System.Text.StringBuilder();
                    foreach (System.CodeDom.Compiler.CompilerError error in compilerResults.Errors)
                        errors.AppendLine(error.ToString());
                    throw new System.ApplicationException("Failed to compile assembly from source!" + errors.ToString());
                }
            }
        }
    }
}
