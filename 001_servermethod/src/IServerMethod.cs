/*
 * Describes what a serializer can ask of one controller action: its name, controller, route and
 * attributes, plus each parameter's type, name, schema and attributes, generic over the parameter
 * representation.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace server_method
{
    public interface IServerMethod<TParameter>
    {

        string Action();

        string ControllerType();

        IEnumerable<TParameter> Parameters();

        string ParameterType(TParameter parameter);

        string ParameterName(TParameter parameter);

        Schema ParameterSchema(TParameter parameter);

        IEnumerable<string> ParameterAttributes(TParameter parameter);

        IEnumerable<string> Attributes();

        string Route();
    }
}
