/*
 * Walks the C# source roots under a workspace root, parses each .cs file with Roslyn and gathers
 * the results into a SymbolsCache. ScanWorkspace lists the files, drops any whose relative path
 * has a segment equal to an ignore pattern, and calls ExtractFileSymbols for each file that
 * remains. For each file, ExtractFileSymbols records a content hash, the first namespace, each
 * type declaration and each method marked public, protected or internal. Every symbol keeps a
 * body-free signature string, its 1-based line, the SHA-256 hex of that signature and its UTF-8
 * byte size. Nothing is shared between calls.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using SpecPilot.Core.Models;

namespace SpecPilot.Core.Sentinel;

public static class RoslynSignatureExtractor
{
    /// <summary>
    /// A file that no longer exists yields an entry with an empty hash, an empty namespace and no
    /// symbols, so the scan goes on instead of throwing.
    /// </summary>
    private static FileSymbolEntry ExtractFileSymbols(string rootDirectory, string relativeFilePath)
    {
        var absolutePath = Path.Combine(rootDirectory, relativeFilePath);
        var normalizedRelativePath = relativeFilePath.Replace('\\', '/');
        
        if (!File.Exists(absolutePath))
        {
            return new FileSymbolEntry(normalizedRelativePath, string.Empty, "csharp", string.Empty, []);
        }

        var content = File.ReadAllText(absolutePath);
        // The hash covers the whole text, so an edit inside a method body changes FileSha256 even
        // when every signature hash stays the same.
        var sha256 = ComputeSha256(content);

        var tree = CSharpSyntaxTree.ParseText(content);
        var root = tree.GetRoot();

        // This keeps the first namespace in document order, whether it is block-scoped or
        // file-scoped. A file with several namespaces reports only that one, and a file with none
        // gets an empty string.
        var namespaceDeclaration = root.DescendantNodes()
            .OfType<BaseNamespaceDeclarationSyntax>()
            .FirstOrDefault()
            ?.Name
            .ToString() ?? string.Empty;

        var symbols = new List<ExtractedSymbol>();

        // Extract Classes, Interfaces, Structs, Records
        var typeNodes = root.DescendantNodes().OfType<TypeDeclarationSyntax>();
        // Nested types are found and recorded separately. Enums and delegates are not
        // TypeDeclarationSyntax, so they are skipped.
        foreach (var typeNode in typeNodes)
        {
            var lineSpan = typeNode.GetLocation().GetLineSpan();
            // Roslyn lines are zero-based, hence the +1. The node's span starts at any attribute
            // list, so an attributed type reports the line of its first attribute.
            var line = lineSpan.StartLinePosition.Line + 1;
            var visibility = GetVisibility(typeNode.Modifiers);
            
            // For example, "public sealed class Foo<T> : Bar" becomes "public sealed class Foo<T>
            // : Bar". When a type has no modifiers, the leading space is removed by the Trim
            // below.
            var declarationText = $"{typeNode.Modifiers} {typeNode.Keyword} {typeNode.Identifier}{typeNode.TypeParameterList}";
            if (typeNode.BaseList != null)
            {
                declarationText += $" {typeNode.BaseList}";
            }
            
            // Every type gets the same placeholder body, so the signature hash depends only on the
            // declaration header.
            var signature = declarationText.Trim() + " { /* ... */ }";
            var signatureSha256 = ComputeSha256(signature);
            
            symbols.Add(new ExtractedSymbol(
                Name: typeNode.Identifier.Text,
                Kind: typeNode.Kind().ToString().Replace("Declaration", string.Empty),
                Visibility: visibility,
                Signature: signature,
                LineNumber: line,
                SignatureSha256: signatureSha256,
                ByteSize: Encoding.UTF8.GetByteCount(signature)
            ));
        }

        // Extract public, protected and internal methods
        var methodNodes = root.DescendantNodes()
            .OfType<MethodDeclarationSyntax>()
            .Where(m => m.Modifiers.Any(SyntaxKind.PublicKeyword) || 
                        m.Modifiers.Any(SyntaxKind.ProtectedKeyword) ||
                        m.Modifiers.Any(SyntaxKind.InternalKeyword));
        
        // Methods with no access modifier are skipped, which includes explicit interface
        // implementations and bare interface members. Methods marked private protected are kept
        // because they carry the protected keyword.
        foreach (var methodNode in methodNodes)
        {
            var lineSpan = methodNode.GetLocation().GetLineSpan();
            var line = lineSpan.StartLinePosition.Line + 1;
            var visibility = GetVisibility(methodNode.Modifiers);
            
            // For example, "public async Task<int> Run<T>(string a)" gives the signature "public
            // async Task<int> Run<T>(string a);". Constraint clauses and the body are left out.
            var declarationText = $"{methodNode.Modifiers} {methodNode.ReturnType} {methodNode.Identifier}{methodNode.TypeParameterList}{methodNode.ParameterList}";
            var signature = declarationText.Trim() + ";";
            var signatureSha256 = ComputeSha256(signature);
            
            symbols.Add(new ExtractedSymbol(
                Name: methodNode.Identifier.Text,
                Kind: "Method",
                Visibility: visibility,
                Signature: signature,
                LineNumber: line,
                SignatureSha256: signatureSha256,
                ByteSize: Encoding.UTF8.GetByteCount(signature)
            ));
        }

        return new FileSymbolEntry(
            FilePath: normalizedRelativePath,
            FileSha256: sha256,
            AdapterId: "csharp",
            Namespace: namespaceDeclaration,
            Symbols: symbols
        );
    }

    /// <summary>
    /// When ignorePatterns is null, the four default folder names apply. An empty list ignores
    /// nothing.
    /// </summary>
    public static SymbolsCache ScanWorkspace(
        string rootDirectory,
        IReadOnlyList<string> sourceRoots,
        string projectId,
        IReadOnlyList<string>? ignorePatterns = null)
    {
        var filesList = new List<FileSymbolEntry>();
        // Each pattern is trimmed of whitespace and slashes, so "/bin/" becomes "bin". A pattern
        // that still contains a slash, such as "a/b", can never equal a single segment.
        var normalizedIgnorePatterns = (ignorePatterns ?? new[] { "bin", "obj", ".git", "artifacts" })
            .Select(p => p.Trim().Replace('\\', '/').Trim('/'))
            .Where(p => !string.IsNullOrEmpty(p))
            .ToList();

        foreach (var sourceRoot in sourceRoots)
        {
            // Leading separators are stripped because a rooted second argument makes Path.Combine
            // discard rootDirectory. With the strip, "/src" resolves to rootDirectory/src.
            var sanitizedRoot = sourceRoot.TrimStart('/', '\\').TrimEnd('/', '\\');
            var absoluteSourceRoot = Path.Combine(rootDirectory, sanitizedRoot);
            
            if (!Directory.Exists(absoluteSourceRoot))
            {
                continue;
            }

            var csFiles = Directory.GetFiles(absoluteSourceRoot, "*.cs", SearchOption.AllDirectories);
            foreach (var csFile in csFiles)
            {
                // Paths are made relative to the workspace root, not the source root, and use
                // forward slashes. The source root's own folders therefore count as segments too.
                var relativePath = Path.GetRelativePath(rootDirectory, csFile).Replace('\\', '/');
                
                // Apply ignore patterns
                bool shouldIgnore = normalizedIgnorePatterns.Any(pattern => 
                    relativePath.Split('/').Any(segment => segment.Equals(pattern, StringComparison.OrdinalIgnoreCase)));
                
                // Matching compares whole segments, ignoring case, and the file name is one of the
                // segments. "bin" drops "src/Bin/a.cs" but keeps "src/binary/a.cs".
                if (shouldIgnore)
                {
                    continue;
                }

                var fileEntry = ExtractFileSymbols(rootDirectory, relativePath);
                filesList.Add(fileEntry);
            }
        }

        var totalSymbolsCount = filesList.Sum(f => f.Symbols.Count);

        return new SymbolsCache(
            SchemaVersion: "1.0.0",
            ProjectId: projectId,
            IndexedAtUtc: DateTime.UtcNow,
            TotalSymbolCount: totalSymbolsCount,
            Files: filesList
        );
    }

    /// <summary>
    /// The first matching keyword wins, so both "protected internal" and "private protected" map to
    /// "protected". With no modifier the result is "internal".
    /// </summary>
    private static string GetVisibility(SyntaxTokenList modifiers)
    {
        if (modifiers.Any(SyntaxKind.PublicKeyword)) return "public";
        if (modifiers.Any(SyntaxKind.ProtectedKeyword)) return "protected";
        if (modifiers.Any(SyntaxKind.InternalKeyword)) return "internal";
        if (modifiers.Any(SyntaxKind.PrivateKeyword)) return "private";
        return "internal"; // default in csharp
    }

    private static string ComputeSha256(string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        var hash = SHA256.HashData(bytes);
        // The result is 64 lowercase hex characters, for example for use in FileSha256 and
        // SignatureSha256.
        return Convert.ToHexStringLower(hash);
    }
}
