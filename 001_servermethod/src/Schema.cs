/*
 * Turns server methods into path entries keyed by route. ServerMethodSerializer.ToJSON asks an
 * IServerMethod for its controller, action, attributes, route and parameters, picks the HTTP verb,
 * maps each parameter's type string to a Schema through ToSchema, and writes the result into the
 * shared paths object. Schema holds one type description and renders it as JSON, nesting
 * properties for objects and items for arrays.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace server_method {
    public class Schema {
        public bool Required { get; set; }
        public string Type { get; set; }
        public string Format { get; set; }
        public IDictionary<string, Schema> Properties { get; set; }
        public Schema Items { get; set; }

        /// <summary>
        /// Only set parts are written: format when non-empty, required only when true, properties
        /// only for an object and items only for an array. Example: the schema for System.Int32
        /// renders as {"type":"integer","required":true}.
        /// </summary>
        public JObject ToJSON() {
            JObject jsonSchema = new JObject();

            jsonSchema.Add("type", Type);

            if (!string.IsNullOrEmpty(Format)) {
                jsonSchema.Add("format", Format);
            }

            if (Required) {
                jsonSchema.Add("required", true);
            }

            if (Type == "object" && Properties != null) {
                JObject properties = new JObject();
                foreach (var property in Properties) {
                    properties.Add(property.Key, property.Value.ToJSON());
                }
                jsonSchema.Add("properties", properties);
            }

            if (Type == "array" && Items != null) {
                jsonSchema.Add("items", Items.ToJSON());
            }

            return jsonSchema;
        }
    }

    public static class ServerMethodSerializer {
        public static void ToJSON<TParameter>(IServerMethod<TParameter> serverMethod, JObject paths) {
            var controller = serverMethod.ControllerType();

            // Actions of these two controllers are left out of paths entirely.
            if (controller == "ReportController" || controller == "HomeController") {
                return;
            }

            var action = serverMethod.Action();
            var operationId = controller + "." + action;
            // Replace removes every occurrence, so OrdersController gives Orders; this value also
            // fills [controller] in the route.
            var tags = controller.Replace("Controller", "");

            var attributes = serverMethod.Attributes();
            string verb = "get";

            // Starts as get; HttpPost, HttpDelete, HttpPatch and HttpPut override it, and the last
            // such attribute in the list wins. HttpPut becomes put by lowercasing and dropping
            // http.
            attributes.ToList().ForEach(attribute => {
                switch (attribute) {
                    case "HttpPost":
                        verb = "post";
                        break;

                    case "HttpDelete":
                    case "HttpPatch":
                    case "HttpPut":
                        verb = attribute.ToLower().Replace("http", "");
                        break;
                }
            });

            // Select is lazy, so the parameter objects are built when JObject.FromObject
            // serializes them below, after the verb is settled.
            var parameters = serverMethod.Parameters().Select(parameter => Parameter(serverMethod, parameter, verb));

            JObject method = new JObject();

            method.Add(verb, JObject.FromObject(new {
                operationId = operationId,
                parameters = parameters
            }));

            // Example: the default [controller]/[action] for action Get on OrdersController
            // becomes Orders/Get.
            string route = serverMethod.Route().Replace("[controller]", tags).Replace("[action]", action);

            // Actions resolving to the same route share its entry, one key per verb; for the same
            // verb the last one wins.
            if (paths[route] is JObject path) {
                path[verb] = method[verb];
            } else {
                paths.Add(route, method);
            }
        }

        /// <summary>
        /// Merges the type schema, location and name into one object; an int id on a get action
        /// gives {"type":"integer","required":true,"in":"query","name":"id"}.
        /// </summary>
        private static JObject Parameter<TParameter>(IServerMethod<TParameter> serverMethod, TParameter parameter, string verb) {
            var name = serverMethod.ParameterName(parameter);
            var type = serverMethod.ParameterType(parameter);
            var attributes = serverMethod.ParameterAttributes(parameter);
            var schema = ToSchema(type);
            var jsonObject = schema.ToJSON();
            var @in = In(attributes, verb);

            jsonObject.Add("in", @in);
            jsonObject.Add("name", name);

            return jsonObject;
        }

        private static string In(IEnumerable<string> attributes, string verb) {
            // post defaults to body and every other verb to query; FromBody or FromForm override
            // this, the last one listed winning.
            string @in = verb == "post" ? "body" : "query";

            foreach(var attribute in attributes) {
                switch(attribute) {
                    case "FromBody":
                        @in = "body";
                        break;

                    case "FromForm":
                        @in = "form";
                        break;
                }
            }

            return @in;
        }

        /// <summary>
        /// Matches the exact type string, listing both the C# spelling (T?) and the Visual Basic
        /// spelling (Nullable(Of T)) where they differ. Non-nullable value types are marked
        /// required, while their nullable forms and System.String are not. Example: System.Int64?
        /// gives an integer schema without required.
        /// </summary>
        public static Schema ToSchema(string fullType) {
            switch (fullType) {
                case var type when type == "System.Boolean":
                    return new Schema { Required = true, Type = "boolean" };

                case var type when type == "System.Boolean?" || type == "System.Nullable(Of System.Boolean)":
                    return new Schema { Type = "boolean" };

                case var type when type == "System.String":
                    return new Schema { Type = "string" };

                case var type when type == "System.DateTime" || type == "System.DateTimeOffset":
                    return new Schema { Required = true, Format = "date-time", Type = "string" };

                case var type when type == "System.DateTime?" || type == "System.DateTimeOffset?" || type == "System.Nullable(Of System.DateTime)" || type == "System.Nullable(Of System.DateTimeOffset)":
                    return new Schema { Format = "date-time", Type = "string" };

                case var type when type == "System.Int16" || type == "System.Int32" || type == "System.Int64":
                    return new Schema { Required = true, Type = "integer" };

                case var type when type == "System.Int16?" || type == "System.Int32?" || type == "System.Int64?" || type == "System.Nullable(Of System.Int16)" || type == "System.Nullable(Of System.Int32)" || type == "System.Nullable(Of System.Int64)":
                    return new Schema { Type = "integer" };

                case var type when type == "System.Single" || type == "System.Double" || type == "System.Decimal":
                    return new Schema { Required = true, Type = "number" };

                case var type when type == "System.Single?" || type == "System.Double?" || type == "System.Decimal?" || type == "System.Nullable(Of System.Single)" || type == "System.Nullable(Of System.Double)" || type == "System.Nullable(Of System.Decimal)":
                    return new Schema { Type = "number" };

                // Each listed file collection spelling, with or without namespace and in C# or
                // Visual Basic syntax, becomes an array whose items are binary strings.
                case var type when type == "System.Collections.Generic.ICollection<IFormFile>" || type == "System.Collections.Generic.ICollection(Of IFormFile)" || type == "System.Collections.Generic.IEnumerable<IFormFile>" || type == "System.Collections.Generic.IEnumerable(Of IFormFile)" || type == "System.Collections.Generic.IList<IFormFile>" || type == "System.Collections.Generic.IList(Of IFormFile)" || type == "IEnumerable<IFormFile>" || type == "ICollection<IFormFile>" || type == "IList<IFormFile>" || type == "IFormFileCollection" || type == "ICollection(Of IFormFile)" || type == "IEnumerable(Of IFormFile)" || type == "IList(Of IFormFile)" || type == "IFormFile[]" || type == "IFormFile()":
                    return new Schema { Type = "array", Items = ToSchema("IFormFile") };

                case var type when type == "IFormFile":
                    return new Schema { Type = "string", Format = "binary" };

                // Any unmatched name, user classes included, falls back to a bare object schema.
                default:
                    return new Schema { Type = "object" };
            }
        }
    }
};
