namespace Subassembly
{
  /// <summary>
  /// A Proxy class that forwards calls to the "Autodesk.SubassemblyComposer.CivilRuntime.PRIDERIOCurb" class in a proxy assembly. The proxy assembly is generated from the XAML file "3078a1edf43e482b8451455dfa407a1a".
  /// </summary>
  internal class PRIDERIOCurb
  {
    /// <summary>
    /// Filled once by the static constructor; each forwarding method invokes on this instance with
    /// no arguments.
    /// </summary>
    private static object _subassemblyProxy = null;
    private static System.Reflection.MethodInfo _DrawMethod = null;
    private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
    private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
    private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

    static PRIDERIOCurb()
    {
      // get the paths of the proxy assembly
      string installDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
      string dllFile = System.IO.Path.Combine(installDir, "3078a1edf43e482b8451455dfa407a1a_Proxy.dll");
      // The template is looked up beside the host executable, not beside this assembly, so the two
      // paths can differ.
      string entryDir = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
      string tplFile = System.IO.Path.Combine(entryDir, "ProxyDllTemplate.tpl");

      // determine whether to re-genearte the proxy assembly
      bool needGenerate = false;
      if (!System.IO.File.Exists(dllFile))
      {
        needGenerate = true;
      }
      else
      {
        if (System.IO.File.Exists(tplFile))
        {
          System.DateTime dtDLL = System.IO.File.GetLastWriteTime(dllFile);
          System.DateTime dtTPL = System.IO.File.GetLastWriteTime(tplFile);
          // Regenerate only when the template was written after the DLL; equal timestamps keep the
          // existing DLL.
          if (dtDLL < dtTPL)
          {
            needGenerate = true;
          }
        }
        else
        {
          // template is missing, use the existing proxy assembly
          InitializeMethods(dllFile);
          // Without a template there is nothing to rebuild from, so the existing DLL is used
          // whatever its age.
          return;
        }
      }

      // re-genearte the proxy assembly
      if (needGenerate)
      {
        string tplContent = System.IO.File.ReadAllText(tplFile);
        // Placeholders must match the template text exactly; an unmatched token is left in the
        // source unchanged.
        string sourceCodes = tplContent.Replace("%SubassemblyClassName_Proxy%", "PRIDERIOCurb");
        sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "3078a1edf43e482b8451455dfa407a1a");
        sourceCodes = sourceCodes.Replace("%Version_Proxy%", "11.0.659.0");

        string winformsDll = "System.Windows.Forms.dll";
        string csharpDll = "Microsoft.CSharp.dll";
        string systemDll = "System.dll";
        string[] assembliesReferenced = new string[] { winformsDll, csharpDll, systemDll };

        if (System.IO.File.Exists(dllFile))
        {
          // Deleting first means a failed compile leaves no DLL, so the next type initialization
          // tries to regenerate.
          System.IO.File.Delete(dllFile);
        }
        CompileCodes(sourceCodes, assembliesReferenced, dllFile);
      }

      // initialize members
      InitializeMethods(dllFile);
    }

    private static void InitializeMethods(string dllFile)
    {
      try
      {
        System.Reflection.Assembly proxyAssembly = System.Reflection.Assembly.LoadFrom(dllFile);
        // Passing true makes a missing type throw here instead of returning null.
        System.Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.PRIDERIOCurb", true);
        _DrawMethod = proxyType.GetMethod("Draw");
        _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
        _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
        _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
        // One shared instance serves every PRIDERIOCurb object, since all fields are static.
        _subassemblyProxy = System.Activator.CreateInstance(proxyType);
      }
      catch (System.Exception)
      {
        // Any load or lookup failure is thrown on, so the type initializer fails with it as the
        // cause.
        throw;
      }
    }

    private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
    {
      // The third argument asks the compiler for debug information alongside the output DLL.
      System.CodeDom.Compiler.CompilerParameters cp = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
      cp.GenerateExecutable = false;
      using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
      {
        System.CodeDom.Compiler.CompilerResults cr = provider.CompileAssemblyFromSource(cp, sourceCodes);
        if (cr.Errors.HasErrors)
        {
          // This escapes the static constructor, so the type becomes unusable for the rest of the
          // process.
          System.Text.StringBuilder errors = new System.Text.StringBuilder();
          foreach (System.CodeDom.Compiler.CompilerError error in cr.Errors)
            errors.AppendLine(error.ToString());
          throw new System.ApplicationException("Failed to compile assembly from source!" + errors.ToString());
        }
      }
    }

    /// <summary>
    /// Forward call to the Draw method in the proxy assembly
    /// </summary>
    public void Draw()
    {
      _DrawMethod.Invoke(_subassemblyProxy, null);
    }

    /// <summary>
    /// Forward call to the GetLogicalNames method in the proxy assembly
    /// </summary>
    public void GetLogicalNames()
    {
      _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
    }

    /// <summary>
    /// Forward call to the GetOutputParameters method in the proxy assembly
    /// </summary>
    public void GetOutputParameters()
    {
      _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
    }

    /// <summary>
    /// Forward call to the GetInputParameters method in the proxy assembly
    /// </summary>
    public void GetInputParameters()
    {
      _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
    }
  }
}
