using Microsoft.CodeAnalysis;
using System;
using System.Linq;

namespace WelneRex.Compiler
{
    // Walks a mod's semantic model for the APIs a mod may not use. High risk is what
    // allowHighRiskCode lets through; low risk ("shady code") is file, network and process
    // access, rejected unless the mod is trusted.
    internal static class RiskScanner
    {
        private static readonly string[] HighRisk = { "System.AppDomain", "System.Runtime.InteropServices", "Microsoft.Win32" };
        private static readonly string[] LowRisk = { "System.IO", "System.Net", "System.Diagnostics", "Steamworks" };

        internal static void ScanHighRisk(SemanticModel model) => Scan(model, HighRisk, "High-risk code");

        internal static void ScanLowRisk(SemanticModel model) => Scan(model, LowRisk, "Shady code");

        private static void Scan(SemanticModel model, string[] banned, string kind)
        {
            foreach (var node in model.SyntaxTree.GetRoot().DescendantNodes())
            {
                var symbol = model.GetSymbolInfo(node).Symbol;
                // Namespaces alone (a using directive) do nothing; the types and members used do.
                if (symbol == null || symbol is INamespaceSymbol)
                    continue;
                var type = symbol as ITypeSymbol ?? symbol.ContainingType;
                while (type is IArrayTypeSymbol array)
                    type = array.ElementType;
                if (type == null)
                    continue;
                var name = type.OriginalDefinition.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat).Replace("global::", "");
                if (!banned.Any(b => name == b || name.StartsWith(b + ".", StringComparison.Ordinal)))
                    continue;
                var place = node.GetLocation().GetMappedLineSpan();
                throw new ShadyException(kind + ": " + symbol.ToDisplayString() + " in " + place.Path + " at " + place.StartLinePosition);
            }
        }
    }
}
