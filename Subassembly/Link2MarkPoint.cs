using System;
using System.Reflection;
using System.IO;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Windows.Forms;

namespace Subassembly
{ 
    internal class Link2MarkPoint
    { 
       private static Object _subassemblyProxy = null;
       private static MethodInfo _DrawMethod = null;
       private static MethodInfo _GetLogicalNamesMethod = null;
       private static MethodInfo _GetInputParametersMethod = null;
       private static MethodInfo _GetOutputParametersMethod = null;

       #region static Consturctor
       static Link2MarkPoint()
       {
          // Initialize and check for availability,
          // compile the subassembly code files and intialize all the method info.
          string proxyDllFileFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
          string proxyDllFile = Path.Combine(proxyDllFileFolder, "a54656660e51426bafc71548526e4452_Proxy.dll");
          string templateFileFolder = Path.GetDirectoryName(Application.ExecutablePath);

          string templateFile = Path.Combine(templateFileFolder, "ProxyDllTemplate.tpl");

          // Rebuild when the proxy DLL is missing, or when the template was written later than it.
          // If the DLL exists but the template is gone, the existing DLL is loaded as it is.
          bool compile = false;
          if (!File.Exists(proxyDllFile))
             compile = true;
          else if (File.Exists(templateFile))
          {
             DateTime proxyModifyTime = File.GetLastWriteTime(proxyDllFile);
             DateTime templateModifyTime = File.GetLastWriteTime(templateFile);

             if(proxyModifyTime < templateModifyTime)
                compile = true;
          }
          else
          {
             InitializeMethods(proxyDllFile);
             return;
          }

          if (compile)
          {
             string sourceFileContent = File.ReadAllText(templateFile);

             // Replace the class name and other strings in the template code file with actual value
             string sourceCode = sourceFileContent.Replace("%SubassemblyClassName_Proxy%", "Link2MarkPoint");

             sourceCode = sourceCode.Replace("%XamlFileName_Proxy%", "a54656660e51426bafc71548526e4452");

             sourceCode = sourceCode.Replace("%Version_Proxy%", "11.0.659.0");

             string winformsDll = "System.Windows.Forms.dll";
             string dynamicDllPath = "Microsoft.CSharp.dll";
             string coreDllPath = "System.dll";

             string[] assemblies = { winformsDll, dynamicDllPath, coreDllPath };

             // The old DLL is deleted before compiling so the output path is free. If compilation
             // then fails, no proxy is left on disk.
             if (File.Exists(proxyDllFile))
                File.Delete(proxyDllFile);

             // A compile error throws out of the static constructor, so every later use of this
             // class raises TypeInitializationException.
             CompileCodes(sourceCode, assemblies, proxyDllFile);
          }

          InitializeMethods(proxyDllFile);
        }

        #endregion

       #region Initialize Methods
       private static void InitializeMethods(string dllFile)
       {
          // Any load or reflection failure is thrown on, so the type initializer fails with the
          // load error as its cause.
          try
          {
             Assembly asRef = Assembly.LoadFrom(dllFile);
             // The type is looked up by its full name, and passing true makes GetType throw if it
             // is absent. The template must therefore declare this namespace and class name once
             // the placeholder is replaced.
             Type type = asRef.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Link2MarkPoint", true);
             _DrawMethod = type.GetMethod("Draw");
             _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");

             _GetInputParametersMethod = type.GetMethod("GetInputParameters");

             _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

             // create an instance for the subassembly
             _subassemblyProxy = Activator.CreateInstance(type);
          }
          catch (Exception)
          {
             throw;
          }
       }
       #endregion

       #region CompileCodes
       private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
       {
          // Passing true for the third argument requests debug information, and the assembly is
          // written to outputDLLPath instead of memory.
          CompilerParameters csharpParams = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
          csharpParams.GenerateExecutable = false;

          using (CSharpCodeProvider csharpCompiler = new CSharpCodeProvider())
          {
             CompilerResults compilerResults = csharpCompiler.CompileAssemblyFromSource(csharpParams, sourceCodes);
             if (compilerResults.Errors.HasErrors)
             {
                System.Text.StringBuilder errors = new System.Text.StringBuilder();
                foreach (CompilerError error in compilerResults.Errors)
                   errors.AppendLine(error.ToString());
                throw new ApplicationException("Failed to compile assembly from source!" + errors.ToString());
             }
          }
       }
       #endregion

       /// <summary>
       /// The four forwarders share one static instance, and each invokes its method with no
       /// arguments and discards the result.
       /// </summary>
       public void Draw()
       {
          _DrawMethod.Invoke(_subassemblyProxy, null);
       }
       public void GetLogicalNames()
       {
          _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
       }
       public  void GetOutputParameters()
       {
          _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
       }

       public  void GetInputParameters()
       {
          _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
       }

    }// end of class
} // end of namespace
