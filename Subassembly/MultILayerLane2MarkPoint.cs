/*
 * Locates a proxy assembly beside the executing assembly and rebuilds it from a text template when
 * it is missing or older than that template. The static constructor decides whether to rebuild,
 * compiles the filled-in template when needed, and then loads the assembly once. Loading caches
 * reflected methods and one shared proxy instance. Every public instance method forwards its call
 * to that shared instance.
 */
namespace Subassembly
{
    using System;
    using System.Windows.Forms;
    using System.CodeDom.Compiler;
    using System.Reflection;
    using System.IO;

    using Microsoft.CSharp;

    class MultILayerLane2MarkPoint
    {
        /// <summary>
        /// One proxy object shared by every wrapper instance, created once during type
        /// initialization.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
		private static MethodInfo _GetLogicalNamesMethod = null;
		private static MethodInfo _GetInputParametersMethod = null;
		private static MethodInfo _GetOutputParametersMethod = null;

        static MultILayerLane2MarkPoint()
        {
            // The assembly is looked up next to this assembly, but the template is looked up next
            // to the host executable, so the two files may sit in different folders.
            string dllFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "c53b3655f8804f72b0045e39a4be0c97" + "_Proxy.dll");
            string templateFile = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), @"ProxyDllTemplate.tpl");
 
            // A rebuild is needed when the assembly is absent, or when the template exists and was
            // written later than the assembly.
            bool needsToCompile = false;
            if ( !File.Exists(dllFile) ) needsToCompile = true;
            else if (File.Exists(templateFile) )
            {
                if ( File.GetLastWriteTime(dllFile) < File.GetLastWriteTime(templateFile) ) needsToCompile = true;
            }
            else
            {
                // With an existing assembly and no template, the assembly is loaded as it is and
                // nothing is compiled.
                InitializeMethods(dllFile);
                return;
            }
            if ( needsToCompile )
            {
                string templateContent = File.ReadAllText(templateFile);
                // The placeholders are filled with the class name, the file key and a version
                // string before the source is compiled.
                string classCodes = templateContent.Replace("%SubassemblyClassName_Proxy%", "MultILayerLane2MarkPoint");
                classCodes = classCodes.Replace("%XamlFileName_Proxy%", "c53b3655f8804f72b0045e39a4be0c97");
                classCodes = classCodes.Replace("%Version_Proxy%", "11.0.659.0");

                string parameters_System_Windows_Forms = "System.Windows.Forms.dll";
                string parameters_Microsoft_CSharp = "Microsoft.CSharp.dll";
                string parameters_System = "System.dll";

                string[] assembliesReferenced = {parameters_System_Windows_Forms , parameters_Microsoft_CSharp , parameters_System};

                // Any stale assembly is removed first so the compiler can write to the same path.
                if (File.Exists(dllFile)) File.Delete(dllFile);

                CompileCodes(classCodes , assembliesReferenced , dllFile);
            }
            InitializeMethods(dllFile);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any load or reflection failure is thrown on, so the type initializer fails with it
            // as the cause.
            try
            {
                Assembly assembly = Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw instead of returning null.
                Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.MultILayerLane2MarkPoint" , true);
                _DrawMethod = type.GetMethod("Draw");
				_GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
				_GetInputParametersMethod = type.GetMethod("GetInputParameters");
				_GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch(Exception)
            {
                throw;
            }
        }

        private static void CompileCodes(string sourceCodes , string[] assembliesReferenced , string outputDLLPath)
        {
            // The third argument asks the compiler to include debug information, and the output is
            // written to the given path.
            CompilerParameters compilerParams = new CompilerParameters(assembliesReferenced , outputDLLPath , true);
            compilerParams.GenerateExecutable = false;

	        using ( CSharpCodeProvider csc = new CSharpCodeProvider() )
            {
                CompilerResults results = csc.CompileAssemblyFromSource(compilerParams , sourceCodes);
                // All compiler messages are joined one per line and appended to the exception
                // message.
                if ( results.Errors.HasErrors )
                {
                    System.Text.StringBuilder errors = new System.Text.StringBuilder();
                    foreach (CompilerError error in results.Errors)
                        errors.AppendLine(error.ToString());
                    throw new ApplicationException("Failed to compile assembly from source!" + errors.ToString());
                }
            }
        }

        public void Draw()
        {
            // The call passes no arguments and discards any return value; an exception inside the
            // proxy reaches the caller wrapped in TargetInvocationException.
            _DrawMethod.Invoke(_subassemblyProxy , null);
        }

		public void GetLogicalNames()
		{
			// Uses the same no-argument forwarding to the shared proxy as Draw.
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
	}
}
