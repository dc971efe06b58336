// Stand-in for Swashbuckle.OData (not served by the package registry): the paths an EDM model offers, each as
// a documented template ("Docs('{key}')/Tables"), a sample the OData path parser accepts ("Docs('k')/Tables"),
// its path parameters and the HTTP methods worth asking the routing conventions about.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.OData.Edm;

namespace Swashbuckle.OData
{
    /// <summary>
    /// Lazily yields the paths an EDM model offers: for each entity set a collection path, then,
    /// when the entity type has a key, a by-key path, optionally its navigation paths (plus a
    /// related-key path for many-valued ones), and bound operations whose binding type is the set's
    /// type or one of its base types. An entity set without a key yields only its collection path.
    /// Singletons and operation imports come after all entity sets. Extend makes a memberwise copy
    /// and appends template, sample and parameters, so Methods and ElementType stay shared until
    /// they are reassigned. Literal turns each primitive kind into a placeholder, a sample and a
    /// CLR type, and any other kind becomes a quoted string.
    /// </summary>
    internal class PathCandidate
    {
        public string Template;
        public string Sample;
        public List<Tuple<string, Type>> PathParameters = new List<Tuple<string, Type>>();
        public IList<HttpMethod> Methods;
        public bool IsCollection;
        public bool IsOperation;
        public IEdmStructuredType ElementType;
        public string OperationIdPrefix;

        public PathCandidate Extend(string template, string sample, IEnumerable<Tuple<string, Type>> parameters = null)
        {
            var c = (PathCandidate)MemberwiseClone();
            c.Template = Template + template;
            c.Sample = Sample + sample;
            c.PathParameters = PathParameters.Concat(parameters ?? Enumerable.Empty<Tuple<string, Type>>()).ToList();
            return c;
        }
    }

    internal static class PathCandidates
    {
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");
        private static readonly HttpMethod[] CollectionMethods = { HttpMethod.Get, HttpMethod.Post };
        private static readonly HttpMethod[] EntityMethods = { HttpMethod.Get, HttpMethod.Put, Patch, HttpMethod.Delete };
        private static readonly HttpMethod[] AllMethods = { HttpMethod.Get, HttpMethod.Post, HttpMethod.Put, Patch, HttpMethod.Delete };

        public static IEnumerable<PathCandidate> For(IEdmModel model, bool navigationProperties)
        {
            var container = model.EntityContainer;
            if (container == null)
                yield break;
            var operations = model.SchemaElements.OfType<IEdmOperation>().Where(o => o.IsBound && o.Parameters.Any()).ToList();

            foreach (var set in container.EntitySets())
            {
                var type = set.EntityType();
                var id = Sanitize(set.Name);
                var collection = new PathCandidate
                {
                    Template = set.Name, Sample = set.Name, Methods = CollectionMethods,
                    IsCollection = true, ElementType = type, OperationIdPrefix = id,
                };
                yield return collection;

                var key = Key(type, "key");
                if (key == null)
                    continue;
                var entity = collection.Extend(key.Item1, key.Item2, key.Item3);
                entity.Methods = EntityMethods;
                entity.IsCollection = false;
                entity.OperationIdPrefix = id + "_ByKey";
                yield return entity;

                if (navigationProperties)
                {
                    foreach (var navigation in type.NavigationProperties())
                    {
                        var many = navigation.TargetMultiplicity() == EdmMultiplicity.Many;
                        var nav = entity.Extend("/" + navigation.Name, "/" + navigation.Name);
                        nav.Methods = AllMethods;
                        nav.IsCollection = many;
                        nav.ElementType = navigation.ToEntityType();
                        yield return nav;
                        var relatedKey = many ? Key(navigation.ToEntityType(), "relatedKey") : null;
                        if (relatedKey != null)
                        {
                            var related = nav.Extend(relatedKey.Item1, relatedKey.Item2, relatedKey.Item3);
                            related.Methods = EntityMethods;
                            related.IsCollection = false;
                            related.OperationIdPrefix = id + "_ByKey_ByRelatedKey";
                            yield return related;
                        }
                    }
                }

                foreach (var operation in operations)
                {
                    var binding = operation.Parameters.First().Type;
                    var bindingType = binding.IsCollection() ? binding.AsCollection().ElementType().Definition : binding.Definition;
                    if (!IsOrInherits(type, bindingType as IEdmStructuredType))
                        continue;
                    var target = binding.IsCollection() ? collection : entity;
                    yield return OperationCandidate(target, operation, operation.Namespace + "." + operation.Name, operation.Parameters.Skip(1));
                }
            }

            foreach (var singleton in container.Singletons())
            {
                yield return new PathCandidate
                {
                    Template = singleton.Name, Sample = singleton.Name, Methods = new[] { HttpMethod.Get, HttpMethod.Put, Patch },
                    ElementType = singleton.EntityType(), OperationIdPrefix = Sanitize(singleton.Name),
                };
            }

            foreach (var import in container.OperationImports())
            {
                var root = new PathCandidate { Template = "", Sample = "", OperationIdPrefix = "" };
                yield return OperationCandidate(root, import.Operation, import.Name, import.Operation.Parameters);
            }
        }

        private static PathCandidate OperationCandidate(PathCandidate target, IEdmOperation operation, string name, IEnumerable<IEdmOperationParameter> parameters)
        {
            var separator = target.Template.Length > 0 ? "/" : "";
            PathCandidate c;
            if (operation.IsFunction())
            {
                var literals = parameters.Select(p => Tuple.Create(p, Literal(p.Type, p.Name))).ToList();
                c = target.Extend(
                    separator + name + "(" + string.Join(",", literals.Select(l => l.Item1.Name + "=" + l.Item2.Item1)) + ")",
                    separator + name + "(" + string.Join(",", literals.Select(l => l.Item1.Name + "=" + l.Item2.Item2)) + ")",
                    literals.Select(l => Tuple.Create(l.Item1.Name, l.Item2.Item3)));
                c.Methods = new[] { HttpMethod.Get };
            }
            else
            {
                c = target.Extend(separator + name, separator + name);
                c.Methods = new[] { HttpMethod.Post };
            }
            c.IsOperation = true;
            c.IsCollection = false;
            return c;
        }

        /// <summary>"('{key}')" / "({key})" for one key, "(a={keyA},b={keyB})" for several; with a sample and the
        /// parameters.</summary>
        private static Tuple<string, string, List<Tuple<string, Type>>> Key(IEdmEntityType type, string name)
        {
            var keys = type?.Key()?.ToList();
            if (keys == null || keys.Count == 0)
                return null;
            if (keys.Count == 1)
            {
                var l = Literal(keys[0].Type, name);
                return Tuple.Create("(" + l.Item1 + ")", "(" + l.Item2 + ")", new List<Tuple<string, Type>> { Tuple.Create(name, l.Item3) });
            }
            var parts = keys.Select(k => Tuple.Create(k.Name, Literal(k.Type, name + k.Name), name + k.Name)).ToList();
            return Tuple.Create(
                "(" + string.Join(",", parts.Select(p => p.Item1 + "=" + p.Item2.Item1)) + ")",
                "(" + string.Join(",", parts.Select(p => p.Item1 + "=" + p.Item2.Item2)) + ")",
                parts.Select(p => Tuple.Create(p.Item3, p.Item2.Item3)).ToList());
        }

        /// <summary>Template text, sample literal and CLR type of a value of an EDM type in a URL.</summary>
        private static Tuple<string, string, Type> Literal(IEdmTypeReference type, string name)
        {
            var placeholder = "{" + name + "}";
            var kind = type.IsPrimitive() ? type.AsPrimitive().PrimitiveKind() : EdmPrimitiveTypeKind.None;
            switch (kind)
            {
                case EdmPrimitiveTypeKind.Int32: return Tuple.Create(placeholder, "1", typeof(int));
                case EdmPrimitiveTypeKind.Int64: return Tuple.Create(placeholder, "1", typeof(long));
                case EdmPrimitiveTypeKind.Int16: return Tuple.Create(placeholder, "1", typeof(short));
                case EdmPrimitiveTypeKind.Byte: return Tuple.Create(placeholder, "1", typeof(byte));
                case EdmPrimitiveTypeKind.SByte: return Tuple.Create(placeholder, "1", typeof(sbyte));
                case EdmPrimitiveTypeKind.Decimal: return Tuple.Create(placeholder, "1", typeof(decimal));
                case EdmPrimitiveTypeKind.Double: return Tuple.Create(placeholder, "1.5", typeof(double));
                case EdmPrimitiveTypeKind.Single: return Tuple.Create(placeholder, "1.5", typeof(float));
                case EdmPrimitiveTypeKind.Boolean: return Tuple.Create(placeholder, "true", typeof(bool));
                case EdmPrimitiveTypeKind.Guid: return Tuple.Create(placeholder, "00000000-0000-0000-0000-000000000001", typeof(Guid));
                case EdmPrimitiveTypeKind.DateTimeOffset: return Tuple.Create(placeholder, "2000-01-01T00:00:00Z", typeof(DateTimeOffset));
                case EdmPrimitiveTypeKind.Date: return Tuple.Create(placeholder, "2000-01-01", typeof(Date));
                case EdmPrimitiveTypeKind.TimeOfDay: return Tuple.Create(placeholder, "12:00:00", typeof(TimeOfDay));
                case EdmPrimitiveTypeKind.Duration: return Tuple.Create("duration'" + placeholder + "'", "duration'PT1S'", typeof(TimeSpan));
                default: return Tuple.Create("'" + placeholder + "'", "'k'", typeof(string));
            }
        }

        private static bool IsOrInherits(IEdmStructuredType type, IEdmStructuredType baseType)
        {
            for (var t = type; t != null && baseType != null; t = t.BaseType)
                if (t == baseType || t.FullTypeName() == baseType.FullTypeName())
                    return true;
            return false;
        }

        private static string Sanitize(string name) => Regex.Replace(name, "[^A-Za-z0-9]+", "_").Trim('_');
    }
}
