/*
 * Finds public methods on Visual Basic controller classes and passes each one to
 * ServerMethodSerializer along with a JSON paths object. Discover parses every .vb file into one
 * Roslyn compilation that references the assemblies loaded in the current app domain. It then
 * keeps the classes whose direct base type is named Controller. Each public method statement there
 * is wrapped together with the semantic model of its own tree. The serializer reads the action,
 * controller, parameters, attributes and route back through the IServerMethod accessors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using Newtonsoft.Json.Linq;

namespace server_method
{
    public static class VisualBasic
    {
        /// <summary>
        /// paths is only handed on to the serializer; when the directory holds no .vb files nothing
        /// is passed.
        /// </summary>
        public static void Discover(JObject paths, string projectDirectory)
        {
            // Only the top directory is searched; .vb files in subfolders are not parsed.
            string[] files = Directory.GetFiles(projectDirectory, "*.vb");

            if (files.Any())
            {
                var compilation = VisualBasicCompilation.Create("radzen-vb",
                    options: new VisualBasicCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                                                               scriptClassName: "Script"));

                var references = AppDomain.CurrentDomain.GetAssemblies().Select(assembly =>
                    MetadataReference.CreateFromFile(assembly.Location));

                compilation = compilation.AddReferences(references);

                // Every tree is added before any GetSemanticModel, so types declared in any file
                // bind; asking for a model of a tree outside the compilation throws.
                compilation = compilation.AddSyntaxTrees(files.Select(file => VisualBasicSyntaxTree.ParseText(File.ReadAllText(file))));

                foreach (var syntax in compilation.SyntaxTrees)
                {
                    var classes = syntax.GetRoot().DescendantNodes().OfType<ClassBlockSyntax>();

                    var model = compilation.GetSemanticModel(syntax);

                    // Only the simple name of the immediate base class is compared, so a class
                    // deriving through an intermediate base is skipped, while a base named
                    // Controller in any namespace matches.
                    classes = classes.Where(@class => model.GetDeclaredSymbol(@class).BaseType.Name == "Controller");

                    // DescendantNodes also reaches methods of nested classes; constructors use a
                    // different statement kind and are not picked up.
                    classes.SelectMany(@class => @class.DescendantNodes())
                           .OfType<MethodStatementSyntax>()
                           .Where(method => method.Modifiers.Any(modifier => modifier.IsKind(SyntaxKind.PublicKeyword)))
                           .Select(method => new VisualBasicServerMethod(method, model))
                           .ToList()
                           .ForEach(method => method.ToJSON(paths));
                }
            }
        }
    }

    public class VisualBasicServerMethod : IServerMethod<ParameterSyntax>
    {
        private readonly MethodStatementSyntax method;
        private readonly SemanticModel model;

        /// <summary>
        /// model must come from the syntax tree that holds method, since every symbol lookup below
        /// goes through it.
        /// </summary>
        public VisualBasicServerMethod(MethodStatementSyntax method, SemanticModel model)
        {
            this.method = method;
            this.model = model;
        }

        public void ToJSON(JObject paths)
        {
            ServerMethodSerializer.ToJSON(this, paths);
        }

        public string Action()
        {
            return this.method.Identifier.ToString();
        }

        public string ControllerType()
        {
            // The method statement sits in the class block itself when it is MustOverride, else in a
            // method block whose parent is the class block; for any other nesting this throws.
            return (this.method.Parent as ClassBlockSyntax ?? this.method.Parent.Parent as ClassBlockSyntax).ClassStatement.Identifier.ToString();
        }

        public IEnumerable<ParameterSyntax> Parameters()
        {
            return this.method.ParameterList.Parameters;
        }

        public string ParameterType(ParameterSyntax parameter)
        {
            return model.GetDeclaredSymbol(parameter).Type.ToDisplayString(
                new SymbolDisplayFormat(
                    typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
                    genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters)
            );
        }

        public string ParameterName(ParameterSyntax parameter)
        {
            return parameter.Identifier.ToString();
        }

        /// <summary>
        /// Yields the declared attribute class names, e.g. &lt;FromBody&gt; gives
        /// FromBodyAttribute.
        /// </summary>
        public IEnumerable<string> ParameterAttributes(ParameterSyntax parameter)
        {
            return model.GetDeclaredSymbol(parameter).GetAttributes().Select(attribute => attribute.AttributeClass.Name);
        }

        public IEnumerable<string> Attributes()
        {
            return model.GetDeclaredSymbol(method).GetAttributes().Select(attribute => attribute.AttributeClass.Name);
        }

        /// <summary>
        /// Only class-level attributes are read; the method's own attributes never change the
        /// result.
        /// </summary>
        public string Route()
        {
            ClassBlockSyntax @class = this.method.Parent as ClassBlockSyntax ?? this.method.Parent.Parent as ClassBlockSyntax;


            // Returned unchanged when the class carries no matching Route attribute.
            string route = "[controller]/[action]";

            @class.ClassStatement.AttributeLists.ToList().ForEach(attributeList =>
            {
                attributeList.Attributes.ToList().ForEach(attribute =>
                {
                    // Only an attribute written exactly as Route matches; if several match, the
                    // last one wins.
                    if (attribute.Name.ToFullString() == "Route")
                    {
                        // Takes the first argument's source text with quotes trimmed, e.g.
                        // <Route("api/orders")> gives api/orders.
                        route = attribute.ArgumentList.Arguments.First().ToString().Trim('"');
                    }
                });
            });

            return route;
        }

        public Schema ParameterSchema(ParameterSyntax parameter)
        {
            return new Schema();
        }
    }
}
