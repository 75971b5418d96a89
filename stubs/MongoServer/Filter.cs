// Stand-in for a MongoDB server: query filters, BSON value comparison and dotted paths (ZenveRia's test and development stand-in; MongoDB is not served here).
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoServer
{
    internal static class Filter
    {
        public static bool Matches(BsonDocument document, BsonDocument filter)
        {
            foreach (BsonElement element in filter)
            {
                if (!MatchesElement(document, element.Name, element.Value))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool IsOperatorDocument(BsonValue value)
        {
            return value is BsonDocument document && document.ElementCount > 0
                && document.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal);
        }

        public static bool Equal(BsonValue left, BsonValue right)
        {
            return Compare(left, right) == 0;
        }

        /// <summary>Orders values as MongoDB does: first by type bracket (numbers together), then by value.</summary>
        public static int Compare(BsonValue left, BsonValue right)
        {
            int leftBracket = Bracket(left);
            int rightBracket = Bracket(right);
            if (leftBracket != rightBracket)
            {
                return leftBracket.CompareTo(rightBracket);
            }
            switch (left.BsonType)
            {
                case BsonType.Int32:
                case BsonType.Int64:
                case BsonType.Double:
                case BsonType.Decimal128:
                    if ((left.IsInt32 || left.IsInt64) && (right.IsInt32 || right.IsInt64))
                    {
                        return left.ToInt64().CompareTo(right.ToInt64());
                    }
                    if (left.IsDecimal128 || right.IsDecimal128)
                    {
                        return left.ToDecimal().CompareTo(right.ToDecimal());
                    }
                    return left.ToDouble().CompareTo(right.ToDouble());
                case BsonType.String:
                case BsonType.Symbol:
                    // Strings are compared ordinally and any collation is ignored, while MongoDB
                    // applies a collation when the query or collection has one.
                    return string.CompareOrdinal(left.ToString(), right.ToString());
                case BsonType.Document:
                    return CompareSequences(
                        left.AsBsonDocument.Select(element => (BsonValue)new BsonArray { element.Name, element.Value }).ToList(),
                        right.AsBsonDocument.Select(element => (BsonValue)new BsonArray { element.Name, element.Value }).ToList());
                case BsonType.Array:
                    return CompareSequences(left.AsBsonArray.ToList(), right.AsBsonArray.ToList());
                case BsonType.Binary:
                    byte[] leftBytes = left.AsBsonBinaryData.Bytes;
                    byte[] rightBytes = right.AsBsonBinaryData.Bytes;
                    int byLength = leftBytes.Length.CompareTo(rightBytes.Length);
                    int bySubType = left.AsBsonBinaryData.SubType.CompareTo(right.AsBsonBinaryData.SubType);
                    return byLength != 0 ? byLength : bySubType != 0 ? bySubType : ((ReadOnlySpan<byte>)leftBytes).SequenceCompareTo(rightBytes);
                case BsonType.ObjectId:
                    return left.AsObjectId.CompareTo(right.AsObjectId);
                case BsonType.Boolean:
                    return left.AsBoolean.CompareTo(right.AsBoolean);
                case BsonType.DateTime:
                    return left.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(right.AsBsonDateTime.MillisecondsSinceEpoch);
                case BsonType.Timestamp:
                    return left.AsBsonTimestamp.Value.CompareTo(right.AsBsonTimestamp.Value);
                case BsonType.Null:
                case BsonType.Undefined:
                case BsonType.MinKey:
                case BsonType.MaxKey:
                    return 0;
                default:
                    return left.Equals(right) ? 0 : string.CompareOrdinal(left.ToString(), right.ToString());
            }
        }

        private static bool MatchesElement(BsonDocument document, string name, BsonValue condition)
        {
            switch (name)
            {
                case "$and":
                    return condition.AsBsonArray.All(clause => Matches(document, clause.AsBsonDocument));
                case "$or":
                    return condition.AsBsonArray.Any(clause => Matches(document, clause.AsBsonDocument));
            }
            if (name.StartsWith("$", StringComparison.Ordinal))
            {
                // $nor, $expr, $text, $where and any other top-level operator fail here with
                // BadValue, while MongoDB runs them.
                throw new MongoCommandError(2, "BadValue", "unknown top level operator: " + name);
            }
            List<BsonValue> values = Paths.GetAll(document, name);
            if (IsOperatorDocument(condition))
            {
                return condition.AsBsonDocument.All(operation => MatchesOperator(values, operation.Name, operation.Value));
            }
            return MatchesEquality(values, condition);
        }

        private static bool MatchesOperator(List<BsonValue> values, string operation, BsonValue argument)
        {
            switch (operation)
            {
                case "$eq":
                    return MatchesEquality(values, argument);
                case "$ne":
                    return !MatchesEquality(values, argument);
                case "$gt":
                    return Candidates(values).Any(value => Bracket(value) == Bracket(argument) && Compare(value, argument) > 0);
                case "$gte":
                    return Candidates(values).Any(value => Bracket(value) == Bracket(argument) && Compare(value, argument) >= 0);
                case "$lt":
                    return Candidates(values).Any(value => Bracket(value) == Bracket(argument) && Compare(value, argument) < 0);
                case "$lte":
                    return Candidates(values).Any(value => Bracket(value) == Bracket(argument) && Compare(value, argument) <= 0);
                case "$in":
                    return argument.AsBsonArray.Any(item => MatchesEquality(values, item));
                case "$nin":
                    return !argument.AsBsonArray.Any(item => MatchesEquality(values, item));
                case "$exists":
                    return argument.ToBoolean() == (values.Count > 0);
                // $regex, $elemMatch, $all, $size, $type, $not, $mod and other operators not
                // listed fail here with BadValue, while MongoDB supports them.
                default:
                    throw new MongoCommandError(2, "BadValue", "unknown operator: " + operation);
            }
        }

        private static bool MatchesEquality(List<BsonValue> values, BsonValue argument)
        {
            // A regular expression as the argument is compared as a value here, while MongoDB
            // matches string values against it.
            return Candidates(values).Any(value => Equal(value, argument));
        }

        /// <summary>The values a condition is tried against: each value, and each member of an array value; missing counts as null.</summary>
        private static IEnumerable<BsonValue> Candidates(List<BsonValue> values)
        {
            if (values.Count == 0)
            {
                yield return BsonNull.Value;
            }
            foreach (BsonValue value in values)
            {
                yield return value;
                if (value is BsonArray array)
                {
                    foreach (BsonValue member in array)
                    {
                        yield return member;
                    }
                }
            }
        }

        private static int CompareSequences(List<BsonValue> left, List<BsonValue> right)
        {
            for (int i = 0; i < Math.Min(left.Count, right.Count); i++)
            {
                int compared = Compare(left[i], right[i]);
                if (compared != 0)
                {
                    return compared;
                }
            }
            return left.Count.CompareTo(right.Count);
        }

        private static int Bracket(BsonValue value)
        {
            switch (value.BsonType)
            {
                case BsonType.MinKey: return 0;
                case BsonType.Null:
                case BsonType.Undefined: return 1;
                case BsonType.Int32:
                case BsonType.Int64:
                case BsonType.Double:
                case BsonType.Decimal128: return 2;
                case BsonType.String:
                case BsonType.Symbol: return 3;
                case BsonType.Document: return 4;
                case BsonType.Array: return 5;
                case BsonType.Binary: return 6;
                case BsonType.ObjectId: return 7;
                case BsonType.Boolean: return 8;
                case BsonType.DateTime: return 9;
                case BsonType.Timestamp: return 10;
                case BsonType.RegularExpression: return 11;
                case BsonType.MaxKey: return 100;
                default: return 50;
            }
        }
    }

    internal static class Paths
    {
        /// <summary>All values a query path reaches, looking into the documents of arrays on the way.</summary>
        public static List<BsonValue> GetAll(BsonDocument document, string path)
        {
            var values = new List<BsonValue>();
            Collect(document, path.Split('.'), 0, values);
            return values;
        }

        /// <summary>The value at an exact path (numeric parts index arrays), or null when there is none.</summary>
        public static BsonValue Get(BsonDocument document, string path)
        {
            string[] parts = path.Split('.');
            BsonValue parent = Parent(document, parts, false);
            return parent == null ? null : Child(parent, parts[parts.Length - 1]);
        }

        public static void Set(BsonDocument document, string path, BsonValue value)
        {
            string[] parts = path.Split('.');
            BsonValue parent = Parent(document, parts, true);
            string last = parts[parts.Length - 1];
            if (parent is BsonDocument container)
            {
                container[last] = value;
            }
            else if (parent is BsonArray array && int.TryParse(last, out int index) && index >= 0)
            {
                while (array.Count <= index)
                {
                    array.Add(BsonNull.Value);
                }
                array[index] = value;
            }
            else
            {
                throw new MongoCommandError(28, "PathNotViable", "Cannot create field '" + last + "' in path '" + path + "'");
            }
        }

        public static void Unset(BsonDocument document, string path)
        {
            string[] parts = path.Split('.');
            BsonValue parent = Parent(document, parts, false);
            string last = parts[parts.Length - 1];
            if (parent is BsonDocument container)
            {
                container.Remove(last);
            }
            else if (parent is BsonArray array && int.TryParse(last, out int index) && index >= 0 && index < array.Count)
            {
                array[index] = BsonNull.Value;
            }
        }

        private static void Collect(BsonValue current, string[] parts, int index, List<BsonValue> values)
        {
            if (index == parts.Length)
            {
                values.Add(current);
                return;
            }
            if (current is BsonDocument document)
            {
                if (document.TryGetValue(parts[index], out BsonValue child))
                {
                    Collect(child, parts, index + 1, values);
                }
            }
            else if (current is BsonArray array)
            {
                if (int.TryParse(parts[index], out int position) && position >= 0 && position < array.Count)
                {
                    Collect(array[position], parts, index + 1, values);
                }
                foreach (BsonValue member in array.OfType<BsonDocument>())
                {
                    Collect(member, parts, index, values);
                }
            }
        }

        private static BsonValue Parent(BsonDocument document, string[] parts, bool create)
        {
            BsonValue current = document;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                BsonValue next = Child(current, parts[i]);
                if (next == null && create && current is BsonDocument container)
                {
                    next = new BsonDocument();
                    container[parts[i]] = next;
                }
                if (!(next is BsonDocument || next is BsonArray))
                {
                    if (create)
                    {
                        throw new MongoCommandError(28, "PathNotViable", "Cannot create field '" + parts[i + 1] + "' in element {" + parts[i] + ": " + (next?.ToString() ?? "missing") + "}");
                    }
                    return null;
                }
                current = next;
            }
            return current;
        }

        private static BsonValue Child(BsonValue container, string name)
        {
            if (container is BsonDocument document)
            {
                return document.TryGetValue(name, out BsonValue value) ? value : null;
            }
            if (container is BsonArray array && int.TryParse(name, out int index) && index >= 0 && index < array.Count)
            {
                return array[index];
            }
            return null;
        }
    }
}
