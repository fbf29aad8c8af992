// Stand-in for the CS-Script library, which is not served here: CSScript.Evaluator.LoadFile compiles
// a C# file with the framework's CodeDom compiler, against the assemblies the program has loaded,
// and returns an instance of the file's first public class.
using System;
using System.CodeDom.Compiler;
using System.Linq;
using Microsoft.CSharp;

namespace CSScriptLibrary
{
    public static class CSScript
    {
        public static readonly Evaluator Evaluator = new Evaluator();
    }

    public class Evaluator
    {
        public dynamic LoadFile(string path)
        {
            var parameters = new CompilerParameters { GenerateInMemory = true };
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.IsDynamic && assembly.Location != "")
                    parameters.ReferencedAssemblies.Add(assembly.Location);
            }
            using (var compiler = new CSharpCodeProvider())
            {
                CompilerResults results = compiler.CompileAssemblyFromFile(parameters, path);
                if (results.Errors.HasErrors)
                    throw new InvalidOperationException(string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)));
                Type type = results.CompiledAssembly.GetExportedTypes().First(t => t.IsClass);
                return Activator.CreateInstance(type);
            }
        }
    }
}
