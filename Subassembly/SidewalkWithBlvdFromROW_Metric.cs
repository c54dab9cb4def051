/*
 * Builds a helper assembly from a text template the first time the class is touched, then forwards
 * four parameterless calls to one instance of a type inside it through reflection. The static
 * constructor compiles when the DLL beside this assembly is absent or older than the template in
 * the executable's folder. It fills the template's placeholders, compiles the source to that DLL,
 * and loads it. A DLL present without a template is loaded unchanged. Loading stores one instance
 * and four MethodInfo objects in static fields that every wrapper method shares.
 */
using System;
using System.IO;
using System.Reflection;
using System.CodeDom.Compiler;
using CompilerParameters = System.CodeDom.Compiler.CompilerParameters;
using CompilerResults = System.CodeDom.Compiler.CompilerResults;
using CSharpCodeProvider = Microsoft.CSharp.CSharpCodeProvider;

namespace Subassembly
{
	internal class SidewalkWithBlvdFromROW_Metric
    {
		/// <summary>
		/// Single instance shared by all objects of this class; every wrapper invokes its method on
		/// it.
		/// </summary>
		private static object _subassemblyProxy = null;
		private static MethodInfo _DrawMethod = null;
		private static MethodInfo _GetLogicalNamesMethod = null;
		private static MethodInfo _GetInputParametersMethod = null;
		private static MethodInfo _GetOutputParametersMethod = null;

		static SidewalkWithBlvdFromROW_Metric()
		{
			string proxyClassName = "SidewalkWithBlvdFromROW_Metric";
			string xamlFileName = "886f8f6ba22847ed868045366d97ddf2";
			string version = "11.0.659.0";
			/////////////////////////////////////////////////////////////////////
			string currentFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string assemblyFile = Path.Combine(currentFolder, xamlFileName + "_Proxy.dll");
			string exeFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
			string tplFile = Path.Combine(exeFolder, "ProxyDllTemplate.tpl");

			bool recreateProxy = false;

			if (!File.Exists(assemblyFile))
			{
				recreateProxy = true;
			}
			else if (File.Exists(tplFile))
			{
				//If template newer than proxy, recreate proxy.
				DateTime tplWriteTime = File.GetLastWriteTime(tplFile);
				DateTime proxyWriteTime = File.GetLastWriteTime(assemblyFile);
				// Example: a DLL written earlier than the template's last change is rebuilt, while
				// one written later is reused.
				if (proxyWriteTime < tplWriteTime)
				{
					recreateProxy = true;
				}
			}
			else
			{
				// With a proxy present but no template, the existing proxy is loaded as it is.
				InitializeMethods(assemblyFile);
				return;
			}

			if (recreateProxy)
			{
				string codes = File.ReadAllText(tplFile).Replace("%SubassemblyClassName_Proxy%", proxyClassName).Replace("%XamlFileName_Proxy%", xamlFileName).Replace("%Version_Proxy%", version);

				string systemWindowsFormLibPath = "System.Windows.Forms.dll";
				string microsoftCSharpLibPath = "Microsoft.CSharp.dll";
				string systemLibPath = "System.dll";
				string[] assembliesReferenced = new string[]
				{
					systemWindowsFormLibPath,
					microsoftCSharpLibPath,
					systemLibPath,
				};

				// The stale DLL is removed first so the compiler can write a fresh file at the
				// same path.
				if (File.Exists(assemblyFile)) File.Delete(assemblyFile);
				CompileCodes(codes, assembliesReferenced, assemblyFile);
			}

			InitializeMethods(assemblyFile);
		}

		private static void InitializeMethods(string dllFile)
		{
			// Any load or lookup failure is thrown on, so the static constructor fails with it as
			// the cause.
			try
			{
				Assembly assembly = Assembly.LoadFrom(dllFile);
				// Passing true makes GetType throw when the type is missing instead of returning
				// null.
				Type subassemblyType = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime." + "SidewalkWithBlvdFromROW_Metric", true);
				// GetMethod returns null when no public method has this name, so the matching
				// wrapper would fail only when called.
				_DrawMethod = subassemblyType.GetMethod("Draw");
				_GetLogicalNamesMethod = subassemblyType.GetMethod("GetLogicalNames");
				_GetInputParametersMethod = subassemblyType.GetMethod("GetInputParameters");
				_GetOutputParametersMethod = subassemblyType.GetMethod("GetOutputParameters");
				// Requires a public parameterless constructor on the loaded type.
				_subassemblyProxy = Activator.CreateInstance(subassemblyType);
			}
			catch (Exception) { throw; }
		}

		private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
		{
			// Produces a library with debug information, written to the given path, referencing
			// only the listed assemblies.
			CompilerParameters compilerParameters = new CompilerParameters(assembliesReferenced, outputDLLPath, includeDebugInformation: true);
			compilerParameters.GenerateExecutable = false;

			using (CSharpCodeProvider provider = new CSharpCodeProvider())
			{
				CompilerResults results = provider.CompileAssemblyFromSource(compilerParameters, sourceCodes);
				if (results.Errors.HasErrors)
				{
					System.Text.StringBuilder errors = new System.Text.StringBuilder();
					foreach (CompilerError error in results.Errors)
						errors.AppendLine(error.ToString());
					// Every compiler error is appended on its own line, so the exception message
					// carries the full list.
					throw new ApplicationException("Failed to compile assembly from source!" + errors.ToString());
				}
			}
		}

		/// <summary>
		/// Invoke with null arguments matches a parameterless method; any return value is
		/// discarded, and exceptions raised inside arrive wrapped in TargetInvocationException.
		/// </summary>
		public void Draw() { _DrawMethod.Invoke(_subassemblyProxy, null); }
		public void GetLogicalNames() { _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null); }
		public void GetOutputParameters() { _GetOutputParametersMethod.Invoke(_subassemblyProxy, null); }
		public void GetInputParameters() { _GetInputParametersMethod.Invoke(_subassemblyProxy, null); }
	}
}
