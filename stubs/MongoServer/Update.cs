// Stand-in for a MongoDB server: update operators, upserts and projections (ZenveRia's test and development stand-in; MongoDB is not served here).
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoServer
{
    internal static class Update
    {
        public static BsonDocument Apply(BsonDocument original, BsonDocument update)
        {
            BsonDocument result;
            if (!Filter.IsOperatorDocument(update))
            {
                result = new BsonDocument();
                if (original.TryGetValue("_id", out BsonValue keptId))
                {
                    result.Add("_id", keptId);
                }
                foreach (BsonElement element in update)
                {
                    // A replacement's own _id overwrites the kept one here, whereas MongoDB
                    // rejects a replacement that changes _id.
                    result[element.Name] = element.Value;
                }
            }
            else
            {
                result = original.DeepClone().AsBsonDocument;
                // Operators are applied in the order given, and two of them may touch the same
                // path, which MongoDB rejects as a conflict.
                foreach (BsonElement operation in update)
                {
                    foreach (BsonElement field in operation.Value.AsBsonDocument)
                    {
                        ApplyOperator(result, operation.Name, field.Name, field.Value);
                    }
                }
            }
            return result;
        }

        /// <summary>The document an upsert inserts: the filter's equality fields, then the update (a replacement keeps only the filter's _id).</summary>
        public static BsonDocument ForUpsert(BsonDocument filter, BsonDocument update)
        {
            var seed = new BsonDocument();
            AddEqualities(seed, filter);
            if (Filter.IsOperatorDocument(update))
            {
                return Apply(seed, update);
            }
            BsonDocument replacement = Apply(new BsonDocument(), update);
            if (!replacement.Contains("_id") && seed.TryGetValue("_id", out BsonValue id))
            {
                replacement.InsertAt(0, new BsonElement("_id", id));
            }
            return replacement;
        }

        public static BsonValue Add(BsonValue left, BsonValue right)
        {
            if (left.IsDecimal128 || right.IsDecimal128)
            {
                return new BsonDecimal128(new Decimal128(left.ToDecimal() + right.ToDecimal()));
            }
            if (left.IsDouble || right.IsDouble)
            {
                return new BsonDouble(left.ToDouble() + right.ToDouble());
            }
            long sum = left.ToInt64() + right.ToInt64();
            if (left.IsInt32 && right.IsInt32 && sum >= int.MinValue && sum <= int.MaxValue)
            {
                return new BsonInt32((int)sum);
            }
            return new BsonInt64(sum);
        }

        private static void AddEqualities(BsonDocument seed, BsonDocument filter)
        {
            foreach (BsonElement element in filter)
            {
                if (element.Name == "$and")
                {
                    foreach (BsonValue clause in element.Value.AsBsonArray)
                    {
                        AddEqualities(seed, clause.AsBsonDocument);
                    }
                }
                else if (element.Name.StartsWith("$", StringComparison.Ordinal))
                {
                    continue;
                }
                else if (Filter.IsOperatorDocument(element.Value))
                {
                    if (element.Value.AsBsonDocument.TryGetValue("$eq", out BsonValue value))
                    {
                        Paths.Set(seed, element.Name, value);
                    }
                }
                else
                {
                    Paths.Set(seed, element.Name, element.Value);
                }
            }
        }

        private static void ApplyOperator(BsonDocument document, string operation, string path, BsonValue argument)
        {
            BsonValue current = Paths.Get(document, path);
            switch (operation)
            {
                case "$set":
                    // $set may change _id here, while MongoDB refuses to alter _id.
                    Paths.Set(document, path, argument);
                    break;
                case "$unset":
                    Paths.Unset(document, path);
                    break;
                case "$inc":
                    if (!argument.IsNumeric || (current != null && !current.IsNumeric))
                    {
                        throw new MongoCommandError(14, "TypeMismatch", "Cannot apply $inc to a value of non-numeric type at '" + path + "'");
                    }
                    Paths.Set(document, path, current == null ? argument : Add(current, argument));
                    break;
                case "$push":
                    // The argument is appended as given, so a {$each: [...]} modifier is pushed as
                    // one document, unlike MongoDB, which appends each element; $addToSet below
                    // behaves the same way.
                    ArrayAt(document, path, current, operation).Add(argument);
                    break;
                case "$addToSet":
                    BsonArray set = ArrayAt(document, path, current, operation);
                    if (!set.Any(member => Filter.Equal(member, argument)))
                    {
                        set.Add(argument);
                    }
                    break;
                case "$pull":
                    // Members are removed only when Filter.Equal matches them to the argument,
                    // while MongoDB's $pull also takes a query condition.
                    if (current is BsonArray array)
                    {
                        for (int i = array.Count - 1; i >= 0; i--)
                        {
                            if (Filter.Equal(array[i], argument))
                            {
                                array.RemoveAt(i);
                            }
                        }
                    }
                    else if (current != null)
                    {
                        throw new MongoCommandError(2, "BadValue", "Cannot apply $pull to a non-array value at '" + path + "'");
                    }
                    break;
                default:
                    // Only six operators are handled; others that MongoDB supports, such as $mul,
                    // $min, $max, $rename and $setOnInsert, end here with an error.
                    throw new MongoCommandError(9, "FailedToParse", "Unknown modifier: " + operation);
            }
        }

        private static BsonArray ArrayAt(BsonDocument document, string path, BsonValue current, string operation)
        {
            if (current == null)
            {
                var created = new BsonArray();
                Paths.Set(document, path, created);
                return created;
            }
            if (current is BsonArray array)
            {
                return array;
            }
            throw new MongoCommandError(2, "BadValue", "The field '" + path + "' must be an array to apply " + operation);
        }
    }

    /// <summary>Find projections: inclusion ({a: 1, "b.c": 1}) or exclusion ({a: 0}); _id is kept unless {_id: 0}.</summary>
    internal static class Projection
    {
        public static BsonDocument Apply(BsonDocument document, BsonDocument projection)
        {
            bool keepId = !projection.TryGetValue("_id", out BsonValue idSpecification) || IsTrue(idSpecification);
            List<BsonElement> fields = projection.Where(element => element.Name != "_id").ToList();
            // The first non-_id field decides the mode and the values of the rest are ignored, so
            // {a: 1, b: 0} includes b, while MongoDB rejects such a mix.
            bool inclusion = fields.Count > 0 ? IsTrue(fields[0].Value) : projection.Contains("_id") && keepId;
            if (inclusion)
            {
                List<string> paths = fields.Select(field => field.Name).ToList();
                if (keepId)
                {
                    paths.Add("_id");
                }
                return Include(document, paths);
            }
            List<string> excluded = fields.Select(field => field.Name).ToList();
            if (!keepId)
            {
                excluded.Add("_id");
            }
            return Exclude(document, excluded);
        }

        private static BsonDocument Include(BsonDocument document, List<string> paths)
        {
            var result = new BsonDocument();
            foreach (BsonElement element in document)
            {
                if (paths.Contains(element.Name))
                {
                    result.Add(element);
                    continue;
                }
                List<string> inner = Inner(paths, element.Name);
                if (inner.Count == 0)
                {
                    continue;
                }
                if (element.Value is BsonDocument child)
                {
                    result.Add(element.Name, Include(child, inner));
                }
                else if (element.Value is BsonArray array)
                {
                    result.Add(element.Name, new BsonArray(array.OfType<BsonDocument>().Select(member => Include(member, inner))));
                }
            }
            return result;
        }

        private static BsonDocument Exclude(BsonDocument document, List<string> paths)
        {
            var result = new BsonDocument();
            foreach (BsonElement element in document)
            {
                if (paths.Contains(element.Name))
                {
                    continue;
                }
                List<string> inner = Inner(paths, element.Name);
                if (inner.Count > 0 && element.Value is BsonDocument child)
                {
                    result.Add(element.Name, Exclude(child, inner));
                }
                else if (inner.Count > 0 && element.Value is BsonArray array)
                {
                    result.Add(element.Name, new BsonArray(array.Select(member => member is BsonDocument memberDocument ? Exclude(memberDocument, inner) : member)));
                }
                else
                {
                    result.Add(element);
                }
            }
            return result;
        }

        private static List<string> Inner(List<string> paths, string name)
        {
            string prefix = name + ".";
            return paths.Where(path => path.StartsWith(prefix, StringComparison.Ordinal)).Select(path => path.Substring(prefix.Length)).ToList();
        }

        private static bool IsTrue(BsonValue value)
        {
            if (value.IsBoolean)
            {
                return value.AsBoolean;
            }
            if (value.IsNumeric)
            {
                return value.ToDouble() != 0;
            }
            throw new MongoCommandError(2, "BadValue", "this stand-in supports only inclusion and exclusion projections");
        }
    }
}
