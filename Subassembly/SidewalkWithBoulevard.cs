using System;
using System.Reflection;
using System.IO;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Windows.Forms;

namespace Subassembly
{
    internal class SidewalkWithBoulevard
    {
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;
        static SidewalkWithBoulevard()
        {      
            // ---------------- Compile proxy dll code file  ----------------//             
            string sCmdAssemblyFileDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string sProxyDllPath = Path.Combine(sCmdAssemblyFileDir, "37a83b15325741ed8b4ffb9cc80e2bbe_Proxy.dll");
            // The template is looked up beside the host executable, while the dll is written
            // beside this assembly, so the two directories can differ.
            string sWorkingDir = Path.GetDirectoryName(Application.ExecutablePath);
            string sProxyTemplatePath = Path.Combine(sWorkingDir, "ProxyDllTemplate.tpl");
            bool bNeedToRebuildProxyDll = false;           
            //If ProxyDll does NOT exists, then need to re-build the proxy dll
            if (!File.Exists(sProxyDllPath))  
                bNeedToRebuildProxyDll  = true;
            //If ProxyDll exists and is older than the template file, need to re-build the proxy dll            
            else if (File.Exists(sProxyTemplatePath))
            {
                DateTime dtmProxyDll = File.GetLastWriteTime(sProxyDllPath);
                DateTime dtmProxyTemplate = File.GetLastWriteTime(sProxyTemplatePath);
                // Last-write times are compared, so a template saved after the dll forces a
                // rebuild; equal times keep the current dll.
                if (dtmProxyDll < dtmProxyTemplate)
                    bNeedToRebuildProxyDll = true;
            }       
            //If ProxyDll exists and the template file does not, load it and stop here
            else
            {
                InitializeMethods(sProxyDllPath);
                return;
            }

            // Reached only when the dll is missing or older than the template; a missing template
            // with the dll present already loaded it above.
            if ( bNeedToRebuildProxyDll )
            {
                string sProxySourceCode = File.ReadAllText(sProxyTemplatePath);
                // These placeholders must match the template text exactly; a placeholder left
                // unreplaced stays in the source and is compiled as written.
                sProxySourceCode = sProxySourceCode.Replace("%SubassemblyClassName_Proxy%", "SidewalkWithBoulevard");           
                          
                sProxySourceCode = sProxySourceCode.Replace("%XamlFileName_Proxy%", "37a83b15325741ed8b4ffb9cc80e2bbe");
                sProxySourceCode = sProxySourceCode.Replace("%Version_Proxy%", "11.0.659.0");

                string WindowsFormReferenceAssembly = "System.Windows.Forms.dll";
                string CSharpReferenceAssembly = "Microsoft.CSharp.dll";
                string SystemReferenceAssembly = "System.dll";
                string[] assReferences = { WindowsFormReferenceAssembly, CSharpReferenceAssembly, SystemReferenceAssembly};

                // Delete the dll compiled with out-of-dated assembly
                if (File.Exists(sProxyDllPath))
                    File.Delete(sProxyDllPath);

                CompileCodes(sProxySourceCode, assReferences, sProxyDllPath);
            }
                        
            // ---------------- Finsih compiling proxy dll code file  ----------------// 
            // Instantiate subassembly proxy object
            InitializeMethods(sProxyDllPath);
              
        }
        
        private static void InitializeMethods(string dllFile)
        {
            // Any load, lookup or construction failure is thrown on here, so the type initializer
            // fails with it as the cause.
            try
            {
                Assembly assembly = Assembly.LoadFrom(dllFile);
                Type modelerSubassemblyClass = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.SidewalkWithBoulevard", true);
         

                _DrawMethod = modelerSubassemblyClass.GetMethod("Draw");           
                _GetLogicalNamesMethod = modelerSubassemblyClass.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = modelerSubassemblyClass.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = modelerSubassemblyClass.GetMethod("GetOutputParameters");
     
                // Created last; a missing method name leaves only that MethodInfo null.
                _subassemblyProxy = Activator.CreateInstance(modelerSubassemblyClass);
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information in the output.
            CompilerParameters compilerParams = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParams.GenerateExecutable = false;
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults compileResult = provider.CompileAssemblyFromSource(compilerParams, sourceCodes);
                if (compileResult.Errors.HasErrors)
                {
                    // Thrown inside the static constructor, so it reaches callers as a
                    // TypeInitializationException and the type stays unusable for the rest of the
                    // process.
                    System.Text.StringBuilder errors = new System.Text.StringBuilder();
                    foreach (CompilerError error in compileResult.Errors)
                        errors.AppendLine(error.ToString());
                    throw new ApplicationException("Failed to compile assembly from source!" + errors.ToString());
                }
            }
        }                
        
        /// <summary>
        /// Each call goes to the single shared instance, and any return value from the invoked
        /// method is discarded.
        /// </summary>
        public void Draw()
        {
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

    }
}
