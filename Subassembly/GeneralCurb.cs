/*
 * Compiles a helper library at run time from a text template beside the application, when the
 * library is missing or older than the template, then loads it and creates one instance of a fixed
 * type inside it. The static constructor does this once per process and stores that instance and
 * four looked-up methods in static fields, which every object of this class shares. The public
 * methods call those methods by reflection with no arguments and discard any result.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.CSharp;

namespace Subassembly {
	internal class GeneralCurb {
		/// <summary>
		/// Set only by InitializeMethods, after all four method lookups have run.
		/// </summary>
		private static object _subassemblyProxy;
		/// <summary>
		/// GetMethod returns null when the loaded type has no public method of that name, and the
		/// matching forwarding call below then fails on Invoke.
		/// </summary>
		private static MethodInfo _DrawMethod;
		private static MethodInfo _GetLogicalNamesMethod;
		private static MethodInfo _GetInputParametersMethod;
		private static MethodInfo _GetOutputParametersMethod;

		static GeneralCurb() {
			_subassemblyProxy = null;
			_DrawMethod = null;
			_GetLogicalNamesMethod = null;
			_GetInputParametersMethod = null;
			_GetOutputParametersMethod = null;
			string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string proxyDll = Path.Combine(assemblyDir, "0aa11b7b0508453ca4db53b2dda5c67b_Proxy.dll");
			string appDir = Path.GetDirectoryName(Application.ExecutablePath);
			string templateFile = Path.Combine(appDir, "ProxyDllTemplate.tpl");
			// A rebuild happens when the library is absent, or when the template was last written
			// later than the library, so editing the template triggers a recompile on the next
			// run.
			bool rebuild = false;
			if (!File.Exists(proxyDll)) {
				rebuild = true;
			} else if (File.Exists(templateFile)) {
				DateTime dllTime = File.GetLastWriteTime(proxyDll);
				DateTime templateTime = File.GetLastWriteTime(templateFile);
				if (dllTime < templateTime) {
					rebuild = true;
				}
			} else {
				// With the library present but no template, the existing library is loaded as it is.
				InitializeMethods(proxyDll);
				return;
			}
			if (rebuild) {
				string template = File.ReadAllText(templateFile);
				// Each placeholder is replaced wherever it occurs in the template text.
				string source = template.Replace("%SubassemblyClassName_Proxy%", "GeneralCurb");
				source = source.Replace("%XamlFileName_Proxy%", "0aa11b7b0508453ca4db53b2dda5c67b");
				source = source.Replace("%Version_Proxy%", "11.0.659.0");
				string[] references = new string[] {
					"System.Windows.Forms.dll",
					"Microsoft.CSharp.dll",
					"System.dll" };
				// The old library is removed first, so a failed compile leaves nothing at that
				// path, and the next run tries to rebuild.
				if (File.Exists(proxyDll)) {
					File.Delete(proxyDll);
				}
				CompileCodes(source, references, proxyDll);
			}
			InitializeMethods(proxyDll);
		}

		private static void InitializeMethods(string dllFile) {
			try {
				Assembly proxyAssembly = Assembly.LoadFrom(dllFile);
				// The type name is fixed and does not use the substituted class name; a missing
				// type throws here, and the catch below throws it on.
				Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.GeneralCurb", true);
				_DrawMethod = proxyType.GetMethod("Draw");
				_GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
				_GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
				_GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
				_subassemblyProxy = Activator.CreateInstance(proxyType);
			} catch (Exception) {
				throw;
			}
		}

		private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath) {
			// The third argument asks the compiler for debug information.
			CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
			parameters.GenerateExecutable = false;
			using (CSharpCodeProvider provider = new CSharpCodeProvider()) {
				CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCodes });
				// Only errors stop the load; warnings are ignored, and every error's text goes
				// into the exception message.
				if (results.Errors.HasErrors) {
					StringBuilder errors = new StringBuilder();
					foreach (CompilerError error in results.Errors) {
						errors.AppendLine(error.ToString());
					}
					throw new ApplicationException("Failed to compile assembly from source!" + errors.ToString());
				}
			}
		}

		/// <summary>
		/// Every object forwards to the same shared instance.
		/// </summary>
		public void Draw() {
			_DrawMethod.Invoke(_subassemblyProxy, null);
		}

		public void GetLogicalNames() {
			_GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
		}

		public void GetOutputParameters() {
			_GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
		}

		public void GetInputParameters() {
			_GetInputParametersMethod.Invoke(_subassemblyProxy, null);
		}

		/// <summary>
		/// Objects hold no state of their own.
		/// </summary>
		public GeneralCurb() {
		}
	}
}
