namespace Subassembly {

    using System;
    using System.IO;
    using System.CodeDom.Compiler;
    using System.Reflection;

    /// <summary>
    /// Proxy class for subassembly: LinkWidthSlope
    /// </summary>
    internal class LinkWidthSlope
    {
        static LinkWidthSlope()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string templatePath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string dllFile = Path.Combine(assemblyPath, "760f4babd39547b9ad2e11399dc7c06f_Proxy.dll");
            string templateFileName = Path.Combine(templatePath, "ProxyDllTemplate.tpl");
            bool needToBuild = false;
            if (!File.Exists(dllFile))
                needToBuild = true;
            else
            {
                if (File.Exists(templateFileName))
                {
                    DateTime dllTime = File.GetLastWriteTime(dllFile);
                    DateTime templateTime = File.GetLastWriteTime(templateFileName);
                    // Rebuild only when the template was written after the DLL; equal timestamps
                    // keep the existing DLL.
                    if (dllTime < templateTime)
                        needToBuild = true;
                }
                else
                {
                    // With an existing DLL but no template there is nothing to rebuild from, so
                    // the existing DLL is used whatever its age.
                    InitializeMethods(dllFile);
                    return;
                }
            }
            if (needToBuild)
            {
                // This is reached with a missing DLL even if the template is also missing, so
                // ReadAllText throws here and the static constructor fails, making the type
                // unusable for the rest of the process.
                string templateCodes = File.ReadAllText(templateFileName);
                
                string sourceCodes = templateCodes.Replace("%SubassemblyClassName_Proxy%", "LinkWidthSlope");
              
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "760f4babd39547b9ad2e11399dc7c06f");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "11.0.659.0");
                    
                string[] assembliesReferenced = new string[]{
                    "System.Windows.Forms.dll",
                    "Microsoft.CSharp.dll",
                    "System.dll"
                };

                // The old DLL is removed before compiling, so a failed compile leaves no DLL
                // behind and the next start rebuilds from the template again.
                if (File.Exists(dllFile))
                    File.Delete(dllFile);
                CompileCodes(sourceCodes, assembliesReferenced, dllFile);
            }
            InitializeMethods(dllFile);
        }

        /// <summary>
        /// Load subassembly methods defined in the DLL file.
        /// </summary>
        /// <param name="dllFile">The path to the DLL file.</param>
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                // Loading locks the DLL file for the life of the process, so a later rebuild in
                // the same process cannot delete it.
                Assembly assembly = Assembly.LoadFrom(dllFile);
                // The type name must match the namespace and the class name substituted into the
                // template; passing true makes a mismatch throw instead of returning null.
                Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.LinkWidthSlope", true);
                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

                // Any load, lookup or construction failure is thrown on, so the type initializer
                // fails with it as the cause.
                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Compile source codes.
        /// </summary>
        /// <param name="sourceCodes">The source codes to be compiled.</param>
        /// <param name="assembliesReferenced">An array of assemblies this source depends upon.</param>
        /// <param name="outputDLLPath">The path of the compiled DLL file.</param>
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The true argument keeps the compiler's temporary files.
            CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;
            using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, sourceCodes);
                if (results.Errors.HasErrors)
                {
                    System.Text.StringBuilder errors = new System.Text.StringBuilder();
                    foreach (CompilerError error in results.Errors)
                        errors.AppendLine(error.ToString());
                    throw new ApplicationException("Failed to compile assembly from source!" + errors.ToString());
                }
            }
        }

        /// <summary>
        /// Invokes the Draw method of the subassembly.
        /// </summary>
        public void Draw()
        {
            // All instances share one helper object created at type initialization.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Invokes the GetLogicalNames method of the subassembly.
        /// </summary>
        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Invokes the GetOutputParameters method of the subassembly.
        /// </summary>
        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Invokes the GetInputParameters method of the subassembly.
        /// </summary>
        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        static object _subassemblyProxy;
        static MethodInfo _DrawMethod;
        static MethodInfo _GetLogicalNamesMethod;
        static MethodInfo _GetInputParametersMethod;
        static MethodInfo _GetOutputParametersMethod;
    }
}
