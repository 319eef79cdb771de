// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;

namespace Gemstone.Expressions;

/// <summary>
/// Compiles C# source at run time with the Roslyn compiler.
/// </summary>
public static class RuntimeCompiler
{
    /// <summary>
    /// Compiles <paramref name="source"/> into the assembly <paramref name="assemblyName"/> (a library unless
    /// <paramref name="options"/> say otherwise), referencing the files of <paramref name="references"/>, and returns its
    /// image; compile errors throw.
    /// </summary>
    public static byte[] Compile(string source, IEnumerable<Assembly> references, CSharpCompilationOptions? options, string assemblyName)
    {
        CSharpCompilation compilation = CSharpCompilation.Create(assemblyName,
            [CSharpSyntaxTree.ParseText(source)],
            references.Select(reference => MetadataReference.CreateFromFile(reference.Location)),
            options ?? new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

        using MemoryStream image = new();
        EmitResult result = compilation.Emit(image);

        if (!result.Success)
            throw new InvalidOperationException(string.Join(Environment.NewLine, result.Diagnostics.Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error)));

        return image.ToArray();
    }
}
