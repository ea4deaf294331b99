// Stand-in for Serialize.Linq, which the package registry does not serve: only the members that
// Elvavex.Serialization.JsonLinqConverter calls. It turns an expression tree into JSON nodes and
// back: lambdas, parameters, constants, member accesses, unary and binary operators and method
// calls. Members read from a captured closure are written as constants.
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json.Nodes;
using Serialize.Linq.Factories;

namespace Serialize.Linq.Serializers
{
    public class ExpressionSerializer
    {
        const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        readonly JsonSerializer serializer;

        /// <summary>
        /// factorySettings is ignored in this stub; in Serialize.Linq these settings shape the node
        /// factory that turns expressions into nodes.
        /// </summary>
        public ExpressionSerializer(JsonSerializer serializer, FactorySettings factorySettings)
        {
            this.serializer = serializer;
        }

        public string SerializeText(Expression expression) => serializer.Serialize(write(expression));

        public Expression DeserializeText(string text) => read(serializer.Deserialize(text), new List<ParameterExpression>());

        static string typeName(Type type) => type?.AssemblyQualifiedName;

        static Type type(JsonNode node) => node == null ? null : Type.GetType((string)node, true);

        static JsonArray array(IEnumerable<JsonNode> nodes) => new JsonArray(nodes.ToArray());

        static JsonObject method(MethodInfo method)
        {
            if (method == null)
                return null;
            return new JsonObject
            {
                ["declaringType"] = typeName(method.DeclaringType),
                ["name"] = method.Name,
                ["returnType"] = typeName(method.ReturnType),
                ["genericArguments"] = array(method.IsGenericMethod ? method.GetGenericArguments().Select(it => (JsonNode)typeName(it)) : []),
                ["parameters"] = array(method.GetParameters().Select(it => (JsonNode)typeName(it.ParameterType)))
            };
        }

        static MethodInfo method(JsonNode node)
        {
            if (node == null)
                return null;
            var genericArguments = node["genericArguments"].AsArray().Select(type).ToArray();
            var parameters = node["parameters"].AsArray().Select(type).ToArray();
            // Operators such as op_Explicit are overloaded by their return type as well.
            var returnType = type(node["returnType"]);
            return type(node["declaringType"]).GetMethods(AllMembers)
                .Where(it => it.Name == (string)node["name"] && it.GetGenericArguments().Length == genericArguments.Length)
                .Select(it => it.IsGenericMethodDefinition ? it.MakeGenericMethod(genericArguments) : it)
                .First(it => it.ReturnType == returnType && it.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters));
        }

        static JsonObject constant(object value, Type valueType) => new JsonObject
        {
            ["node"] = "Constant",
            ["type"] = typeName(valueType),
            ["value"] = System.Text.Json.JsonSerializer.SerializeToNode(value, valueType)
        };

        JsonNode write(Expression expression)
        {
            switch (expression)
            {
                case null:
                    return null;
                case LambdaExpression lambda:
                    return new JsonObject
                    {
                        ["node"] = "Lambda",
                        ["type"] = typeName(lambda.Type),
                        ["parameters"] = array(lambda.Parameters.Select(write)),
                        ["body"] = write(lambda.Body)
                    };
                case ParameterExpression parameter:
                    return new JsonObject { ["node"] = "Parameter", ["name"] = parameter.Name, ["type"] = typeName(parameter.Type) };
                case ConstantExpression c:
                    return constant(c.Value, c.Type);
                case MemberExpression member when member.Expression is ConstantExpression closure:
                    // A captured variable is read now and stored as its value.
                    var value = member.Member is FieldInfo field ? field.GetValue(closure.Value) : ((PropertyInfo)member.Member).GetValue(closure.Value);
                    return constant(value, member.Type);
                case MemberExpression member:
                    return new JsonObject
                    {
                        ["node"] = "Member",
                        ["expression"] = write(member.Expression),
                        ["declaringType"] = typeName(member.Member.DeclaringType),
                        ["name"] = member.Member.Name
                    };
                case UnaryExpression unary:
                    return new JsonObject
                    {
                        ["node"] = "Unary",
                        ["nodeType"] = unary.NodeType.ToString(),
                        ["type"] = typeName(unary.Type),
                        ["operand"] = write(unary.Operand),
                        ["method"] = method(unary.Method)
                    };
                case BinaryExpression binary:
                    return new JsonObject
                    {
                        ["node"] = "Binary",
                        ["nodeType"] = binary.NodeType.ToString(),
                        ["left"] = write(binary.Left),
                        ["right"] = write(binary.Right),
                        ["liftToNull"] = binary.IsLiftedToNull,
                        ["method"] = method(binary.Method)
                    };
                case MethodCallExpression call:
                    return new JsonObject
                    {
                        ["node"] = "Call",
                        ["object"] = write(call.Object),
                        ["method"] = method(call.Method),
                        ["arguments"] = array(call.Arguments.Select(write))
                    };
                default:
                    // Any other node kind, such as New, Conditional or MemberInit, throws in this
                    // stub, unlike Serialize.Linq, which serializes those too.
                    throw new NotSupportedException($"Expression node '{expression.NodeType}' is not supported.");
            }
        }

        /// <summary>
        /// Parameters in scope are kept innermost last, so a nested lambda's parameter hides an
        /// outer one of the same name.
        /// </summary>
        Expression read(JsonNode node, List<ParameterExpression> scope)
        {
            if (node == null)
                return null;
            var nodeType = node["nodeType"] == null ? default : Enum.Parse<ExpressionType>((string)node["nodeType"]);
            switch ((string)node["node"])
            {
                case "Lambda":
                    var parameters = node["parameters"].AsArray().Select(it => Expression.Parameter(type(it["type"]), (string)it["name"])).ToList();
                    var inner = scope.Concat(parameters).ToList();
                    return Expression.Lambda(type(node["type"]), read(node["body"], inner), parameters);
                case "Parameter":
                    return scope.Last(it => it.Name == (string)node["name"] && it.Type == type(node["type"]));
                case "Constant":
                    var constantType = type(node["type"]);
                    return Expression.Constant(node["value"] == null ? null : System.Text.Json.JsonSerializer.Deserialize(node["value"], constantType), constantType);
                case "Member":
                    var member = type(node["declaringType"]).GetMember((string)node["name"], AllMembers).First();
                    return Expression.MakeMemberAccess(read(node["expression"], scope), member);
                case "Unary":
                    return Expression.MakeUnary(nodeType, read(node["operand"], scope), type(node["type"]), method(node["method"]));
                case "Binary":
                    return Expression.MakeBinary(nodeType, read(node["left"], scope), read(node["right"], scope), (bool)node["liftToNull"], method(node["method"]));
                case "Call":
                    return Expression.Call(read(node["object"], scope), method(node["method"]), node["arguments"].AsArray().Select(it => read(it, scope)));
                default:
                    throw new NotSupportedException($"Expression node '{node["node"]}' is not supported.");
            }
        }
    }
}
