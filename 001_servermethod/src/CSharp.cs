/*
 * Finds controller actions in the C# sources of one folder and writes each into the shared paths
 * object. Discover parses every .cs file into one compilation, keeps classes whose base list reads
 * exactly Controller, and wraps each public method in a CSharpServerMethod together with the
 * semantic model of its tree. ServerMethodSerializer then reads the action, controller, route,
 * attributes and parameters back through the IServerMethod members, which read syntax directly or
 * ask the model for declared symbols.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace server_method {
    public static class CSharp {
        public static void Discover(JObject paths, String projectDirectory) {
            // Only the top level of the folder is searched; files in subfolders are not read.
            var filePaths = Directory.GetFiles(projectDirectory, "*.cs");

            if (filePaths.Any()) {
                var compilation = CSharpCompilation.Create(
                    "radzen-csharp",
                    options: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)
                );
                // References every assembly loaded in the running process so that framework types
                // such as System.Int32 resolve in the model.
                var references = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => MetadataReference.CreateFromFile(assembly.Location));

                compilation = compilation.AddReferences(references);

                // Every file's tree is added before any model is taken, so the semantic model sees
                // the types declared in each file of the folder.
                compilation = compilation.AddSyntaxTrees(filePaths.Select(filePath => CSharpSyntaxTree.ParseText(File.ReadAllText(filePath))));

                foreach(var syntaxTree in compilation.SyntaxTrees) {
                    // The match is on the base list text, so OrdersController : Controller
                    // qualifies but a class that also lists an interface does not; a class with no
                    // base list yields null and is skipped.
                    var classes = syntaxTree.GetRoot().DescendantNodes().OfType<ClassDeclarationSyntax>().Where(@class => @class.BaseList?.Types.ToString() == "Controller");

                    if (classes.Any()) {
                        // The model must come from the method's own tree, because
                        // GetDeclaredSymbol rejects nodes from another tree.
                        var model = compilation.GetSemanticModel(syntaxTree);

                        // DescendantNodes also reaches methods of nested classes, and for those
                        // ControllerType and Route read the nested class, which is the method's
                        // direct parent.
                        classes.SelectMany(@class => @class.DescendantNodes()).OfType<MethodDeclarationSyntax>().Where(method => method.Modifiers.Any(modifier => modifier.IsKind(SyntaxKind.PublicKeyword))).Select(method => new CSharpServerMethod(method, model)).ToList().ForEach(method => method.ToJSON(paths));
                    }
                }
            }
        }
    }

    public class CSharpServerMethod: IServerMethod<ParameterSyntax> {
        private readonly MethodDeclarationSyntax method;
        private readonly SemanticModel model;

        public CSharpServerMethod(MethodDeclarationSyntax method, SemanticModel model) {
            this.method = method;
            this.model = model;
        }

        public void ToJSON(JObject paths) {
            ServerMethodSerializer.ToJSON(this, paths);
        }

        public string Action() {
            return method.Identifier.ToString();
        }

        public string ControllerType() {
            return (method.Parent as ClassDeclarationSyntax).Identifier.ToString();
        }

        public IEnumerable<ParameterSyntax> Parameters() {
            return method.ParameterList.Parameters;
        }

        public Schema ParameterSchema(ParameterSyntax parameter) {
            var symbol = model.GetDeclaredSymbol(parameter);

            return ParameterSchema(symbol);
        }

        /// <summary>
        /// A generic type becomes an array built from its type argument, a type outside System
        /// namespaces becomes an object of its properties, each resolved recursively, and anything
        /// else is mapped by name through ServerMethodSerializer.ToSchema.
        /// </summary>
        private Schema ParameterSchema(ISymbol symbol) {
            string fullTypeName = "";
            var type = symbol as ITypeSymbol;

            // A parameter symbol is not a type, so its declared type is used instead.
            if (symbol.Kind == SymbolKind.Parameter) {
                type = (symbol as IParameterSymbol).Type;
            }

            if (type != null) {
                Console.WriteLine($"{type} {type}");
                if (type is INamedTypeSymbol namedType) {
                    // The loop returns on its first pass, so only the first type argument shapes
                    // the items.
                    foreach (var nestedType in namedType.TypeArguments) {
                        return new Schema {
                            Type = "array",
                            Items = ParameterSchema(nestedType)
                        };
                    }
                }

                if (!type.ContainingNamespace.Name.StartsWith("System")) {
                    IDictionary<string, Schema> properties = new Dictionary<string, Schema>();

                    foreach(ISymbol childSymbol in type.GetMembers()) {
                        if (childSymbol.Kind == SymbolKind.Property) {
                            var property = childSymbol as IPropertySymbol;

                            properties.Add(childSymbol.Name, ParameterSchema(property.Type));
                        }
                    }

                    return new Schema {
                        Type = "object",
                        Properties = properties
                    };
                } else {
                    fullTypeName = type.ToDisplayString(new SymbolDisplayFormat(
                        // Don't include "global::" in the namespace.
                        globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
                        // Include the namespaces and the containing types for nested classes.
                        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
                        // Include type parameter like `T` in `List<T>`.
                        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters));
                }
            }

            // When no type was found the name stays empty and ToSchema falls back to its object
            // schema.
            return ServerMethodSerializer.ToSchema(fullTypeName);
        }

        public string ParameterType(ParameterSyntax parameter) {
            var symbol = model.GetDeclaredSymbol(parameter);

            // For an int parameter this gives System.Int32, the spelling
            // ServerMethodSerializer.ToSchema switches on.
            return symbol.Type.ToDisplayString(new SymbolDisplayFormat(
                // Don't include "global::" in the namespace.
                globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
                // Include the namespaces and the containing types for nested classes.
                typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
                // Include type parameter like `T` in `List<T>`.
                genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters));
        }

        public string ParameterName(ParameterSyntax parameter) {
            return parameter.Identifier.ToString();
        }

        public IEnumerable<string> ParameterAttributes(ParameterSyntax parameter) {
            return model.GetDeclaredSymbol(parameter).GetAttributes().Select(attribute => attribute.AttributeClass.Name);
        }

        public IEnumerable<string> Attributes() {
            return model.GetDeclaredSymbol(method).GetAttributes().Select(attribute => attribute.AttributeClass.Name);
        }

        /// <summary>
        /// Starts from [controller]/[action] and takes the first argument of a Route attribute on
        /// the class instead, quotes trimmed; if several match, the last wins. Example:
        /// [Route("api/[controller]")] gives api/[controller].
        /// </summary>
        public string Route() {
            var @class = method.Parent as ClassDeclarationSyntax;
            string route = "[controller]/[action]";

            @class.AttributeLists.ToList().ForEach(attributeList => {
                attributeList.Attributes.ToList().ForEach(attribute => {
                    if(attribute.Name.ToFullString() == "Route") {
                        route = attribute.ArgumentList.Arguments.First().ToString().Trim('"');
                    }
                });
            });

            return route;
        }
    }
};
