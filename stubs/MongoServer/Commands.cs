// Stand-in for a MongoDB server: the in-memory databases and the commands run on them (ZenveRia's test and development stand-in; MongoDB is not served here).
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoServer
{
    /// <summary>An error that MongoDB reports with a code; becomes {ok: 0, errmsg, code, codeName} or a write error.</summary>
    internal sealed class MongoCommandError : Exception
    {
        public MongoCommandError(int code, string codeName, string message)
            : base(message)
        {
            Code = code;
            CodeName = codeName;
        }

        public int Code { get; }

        public string CodeName { get; }
    }

    internal sealed class Commands
    {
        private static readonly BsonDocument CountGroup = new BsonDocument { { "_id", 1 }, { "n", new BsonDocument("$sum", 1) } };

        private readonly object sync = new object();
        private readonly Dictionary<string, Dictionary<string, List<BsonDocument>>> databases =
            new Dictionary<string, Dictionary<string, List<BsonDocument>>>();

        public BsonDocument Execute(string database, BsonDocument command, int connectionId)
        {
            string name = command.GetElement(0).Name;
            try
            {
                // Every command on every connection runs under this one lock, so they run one at a
                // time, while MongoDB runs commands concurrently.
                lock (sync)
                {
                    switch (name)
                    {
                        case "hello":
                        case "isMaster":
                            return Hello(connectionId);
                        // The version fields are fixed here, whereas MongoDB reports the build it
                        // is running.
                        case "buildInfo":
                            return new BsonDocument
                            {
                                { "version", "7.0.0" },
                                { "versionArray", new BsonArray { 7, 0, 0, 0 } },
                                { "maxBsonObjectSize", 16 * 1024 * 1024 },
                                { "ok", 1.0 },
                            };
                        case "ping":
                        case "endSessions":
                        // createIndexes builds nothing and reports success, so later writes are
                        // never checked against a unique index, unlike MongoDB, which builds the
                        // index and rejects duplicate keys.
                        case "createIndexes":
                            return Ok();
                        case "find":
                            return Find(database, command);
                        case "insert":
                            return Insert(database, command);
                        case "update":
                            return UpdateDocuments(database, command);
                        case "delete":
                            return Delete(database, command);
                        case "count":
                            return Count(database, command);
                        case "aggregate":
                            return Aggregate(database, command);
                        case "listCollections":
                            return ListCollections(database, command);
                        case "drop":
                            return Drop(database, command);
                        default:
                            // getMore, authentication commands such as saslStart and any other
                            // command not listed above end here, while MongoDB serves them.
                            throw new MongoCommandError(59, "CommandNotFound", "no such command: '" + name + "'");
                    }
                }
            }
            catch (MongoCommandError e)
            {
                return Error(e.Code, e.CodeName, e.Message);
            }
            catch (Exception e)
            {
                // malformed or unsupported input (a missing field, a value of the wrong type...)
                return Error(2, "BadValue", name + ": " + e.Message);
            }
        }

        private static BsonDocument Hello(int connectionId)
        {
            // No logicalSessionTimeoutMinutes: the driver then uses no sessions (and no retryable writes).
            return new BsonDocument
            {
                { "helloOk", true },
                { "ismaster", true },
                { "isWritablePrimary", true },
                { "maxBsonObjectSize", 16 * 1024 * 1024 },
                { "maxMessageSizeBytes", 48000000 },
                { "maxWriteBatchSize", 100000 },
                { "localTime", new BsonDateTime(DateTime.UtcNow) },
                { "connectionId", connectionId },
                { "minWireVersion", 0 },
                { "maxWireVersion", 21 },
                { "readOnly", false },
                { "ok", 1.0 },
            };
        }

        private BsonDocument Find(string database, BsonDocument command)
        {
            string collection = command["find"].AsString;
            IEnumerable<BsonDocument> documents = Query(database, collection, GetDocument(command, "filter"));
            documents = Sort(documents, GetDocument(command, "sort"));
            int skip = command.GetValue("skip", 0).ToInt32();
            long limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
            if (skip > 0)
            {
                documents = documents.Skip(skip);
            }
            if (limit > 0)
            {
                documents = documents.Take((int)Math.Min(limit, int.MaxValue));
            }
            BsonDocument projection = GetDocument(command, "projection");
            if (projection != null && projection.ElementCount > 0)
            {
                documents = documents.Select(document => Projection.Apply(document, projection));
            }
            return CursorReply(database + "." + collection, documents);
        }

        private BsonDocument Insert(string database, BsonDocument command)
        {
            List<BsonDocument> documents = GetCollection(database, command["insert"].AsString, true);
            BsonArray toInsert = command["documents"].AsBsonArray;
            foreach (BsonValue document in toInsert)
            {
                // No duplicate _id check is made and ordered is ignored, while MongoDB reports a
                // second document with the same _id as a duplicate key write error.
                documents.Add(WithIdFirst(document.AsBsonDocument));
            }
            return WriteReply(toInsert.Count, new BsonArray());
        }

        private BsonDocument UpdateDocuments(string database, BsonDocument command)
        {
            string collection = command["update"].AsString;
            bool ordered = command.GetValue("ordered", true).ToBoolean();
            var writeErrors = new BsonArray();
            var upserted = new BsonArray();
            int matched = 0;
            int modified = 0;
            BsonArray statements = command["updates"].AsBsonArray;
            for (int index = 0; index < statements.Count; index++)
            {
                BsonDocument statement = statements[index].AsBsonDocument;
                try
                {
                    BsonDocument filter = GetDocument(statement, "q") ?? new BsonDocument();
                    // An aggregation pipeline as u is rejected here, while MongoDB accepts it;
                    // arrayFilters, hint and collation in a statement are ignored.
                    if (!(statement["u"] is BsonDocument update))
                    {
                        throw new MongoCommandError(9, "FailedToParse", "update pipelines are not supported by this stand-in");
                    }
                    bool multi = statement.GetValue("multi", false).ToBoolean();
                    bool upsert = statement.GetValue("upsert", false).ToBoolean();
                    List<BsonDocument> documents = GetCollection(database, collection, upsert) ?? new List<BsonDocument>();
                    bool found = false;
                    for (int i = 0; i < documents.Count; i++)
                    {
                        if (!Filter.Matches(documents[i], filter))
                        {
                            continue;
                        }
                        found = true;
                        matched++;
                        BsonDocument updated = Update.Apply(documents[i], update);
                        if (!updated.Equals(documents[i]))
                        {
                            documents[i] = updated;
                            modified++;
                        }
                        if (!multi)
                        {
                            break;
                        }
                    }
                    if (!found && upsert)
                    {
                        BsonDocument document = WithIdFirst(Update.ForUpsert(filter, update));
                        documents.Add(document);
                        matched++;
                        upserted.Add(new BsonDocument { { "index", index }, { "_id", document["_id"] } });
                    }
                }
                catch (MongoCommandError e)
                {
                    writeErrors.Add(new BsonDocument { { "index", index }, { "code", e.Code }, { "codeName", e.CodeName }, { "errmsg", e.Message } });
                    if (ordered)
                    {
                        break;
                    }
                }
            }
            BsonDocument reply = WriteReply(matched, writeErrors);
            reply.InsertAt(1, new BsonElement("nModified", modified));
            if (upserted.Count > 0)
            {
                reply.InsertAt(2, new BsonElement("upserted", upserted));
            }
            return reply;
        }

        private BsonDocument Delete(string database, BsonDocument command)
        {
            string collection = command["delete"].AsString;
            List<BsonDocument> documents = GetCollection(database, collection, false) ?? new List<BsonDocument>();
            int deleted = 0;
            foreach (BsonDocument statement in command["deletes"].AsBsonArray.Cast<BsonDocument>())
            {
                BsonDocument filter = GetDocument(statement, "q") ?? new BsonDocument();
                bool justOne = statement.GetValue("limit", 0).ToInt32() == 1;
                for (int i = 0; i < documents.Count; i++)
                {
                    if (Filter.Matches(documents[i], filter))
                    {
                        documents.RemoveAt(i--);
                        deleted++;
                        if (justOne)
                        {
                            break;
                        }
                    }
                }
            }
            return WriteReply(deleted, new BsonArray());
        }

        private BsonDocument Count(string database, BsonDocument command)
        {
            // skip and limit in the count command are ignored here, while MongoDB applies them to
            // the count.
            long count = Query(database, command["count"].AsString, GetDocument(command, "query")).Count();
            return new BsonDocument { { "n", count }, { "ok", 1.0 } };
        }

        private BsonDocument Aggregate(string database, BsonDocument command)
        {
            if (!command["aggregate"].IsString)
            {
                throw new MongoCommandError(2, "BadValue", "this stand-in runs aggregate on collections only");
            }
            string collection = command["aggregate"].AsString;
            IEnumerable<BsonDocument> documents = Query(database, collection, null);
            foreach (BsonDocument stage in command["pipeline"].AsBsonArray.Cast<BsonDocument>())
            {
                BsonElement element = stage.GetElement(0);
                switch (element.Name)
                {
                    case "$match":
                        BsonDocument filter = element.Value.AsBsonDocument;
                        documents = documents.Where(document => Filter.Matches(document, filter));
                        break;
                    case "$sort":
                        documents = Sort(documents, element.Value.AsBsonDocument);
                        break;
                    case "$skip":
                        documents = documents.Skip(element.Value.ToInt32());
                        break;
                    case "$limit":
                        documents = documents.Take(element.Value.ToInt32());
                        break;
                    case "$group":
                        if (!element.Value.Equals(CountGroup))
                        {
                            throw new MongoCommandError(2, "BadValue", "this stand-in runs $group only as CountDocuments sends it: " + CountGroup);
                        }
                        int n = documents.Count();
                        documents = n == 0 ? new List<BsonDocument>() : new List<BsonDocument> { new BsonDocument { { "_id", 1 }, { "n", n } } };
                        break;
                    default:
                        throw new MongoCommandError(40324, "Location40324", "Unrecognized pipeline stage name: '" + element.Name + "'");
                }
            }
            return CursorReply(database + "." + collection, documents);
        }

        private BsonDocument ListCollections(string database, BsonDocument command)
        {
            BsonDocument filter = GetDocument(command, "filter");
            // Each entry holds only name and type, while MongoDB also returns options and info for
            // each collection.
            IEnumerable<BsonDocument> collections = databases.TryGetValue(database, out var found)
                ? found.Keys.Select(name => new BsonDocument { { "name", name }, { "type", "collection" } }).ToList()
                : new List<BsonDocument>();
            if (filter != null)
            {
                collections = collections.Where(collection => Filter.Matches(collection, filter));
            }
            return CursorReply(database + ".$cmd.listCollections", collections);
        }

        private BsonDocument Drop(string database, BsonDocument command)
        {
            string collection = command["drop"].AsString;
            if (!databases.TryGetValue(database, out var found) || !found.Remove(collection))
            {
                throw new MongoCommandError(26, "NamespaceNotFound", "ns not found");
            }
            // nIndexesWas is fixed at 1 here, whereas MongoDB reports the number of indexes the
            // collection had.
            return new BsonDocument { { "nIndexesWas", 1 }, { "ns", database + "." + collection }, { "ok", 1.0 } };
        }

        private List<BsonDocument> GetCollection(string database, string collection, bool create)
        {
            if (!databases.TryGetValue(database, out var collections))
            {
                if (!create)
                {
                    return null;
                }
                collections = new Dictionary<string, List<BsonDocument>>();
                databases.Add(database, collections);
            }
            if (!collections.TryGetValue(collection, out var documents) && create)
            {
                documents = new List<BsonDocument>();
                collections.Add(collection, documents);
            }
            return documents;
        }

        private IEnumerable<BsonDocument> Query(string database, string collection, BsonDocument filter)
        {
            IEnumerable<BsonDocument> documents = GetCollection(database, collection, false) ?? new List<BsonDocument>();
            return filter == null ? documents : documents.Where(document => Filter.Matches(document, filter));
        }

        private static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonDocument sort)
        {
            if (sort == null || sort.ElementCount == 0)
            {
                return documents;
            }
            return documents.OrderBy(document => document, Comparer<BsonDocument>.Create((left, right) =>
            {
                foreach (BsonElement key in sort)
                {
                    int direction = key.Value.IsNumeric && key.Value.ToDouble() < 0 ? -1 : 1;
                    // A whole array is compared element by element here, while MongoDB sorts an
                    // array field by its smallest element when ascending and its largest when
                    // descending.
                    int compared = Filter.Compare(Paths.Get(left, key.Name) ?? BsonNull.Value, Paths.Get(right, key.Name) ?? BsonNull.Value);
                    if (compared != 0)
                    {
                        return compared * direction;
                    }
                }
                return 0;
            }));
        }

        private static BsonDocument WithIdFirst(BsonDocument document)
        {
            if (!document.TryGetValue("_id", out BsonValue id))
            {
                document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            }
            else if (document.GetElement(0).Name != "_id")
            {
                document.Remove("_id");
                document.InsertAt(0, new BsonElement("_id", id));
            }
            return document;
        }

        private static BsonDocument GetDocument(BsonDocument command, string name)
        {
            return command.TryGetValue(name, out BsonValue value) && value is BsonDocument document ? document : null;
        }

        /// <summary>
        /// All results go into firstBatch with cursor id 0, so the driver never sends getMore;
        /// MongoDB caps the first batch by batchSize or size and keeps the cursor open for the
        /// rest.
        /// </summary>
        private static BsonDocument CursorReply(string ns, IEnumerable<BsonDocument> documents)
        {
            var cursor = new BsonDocument
            {
                { "firstBatch", new BsonArray(documents.ToList()) },
                { "id", 0L },
                { "ns", ns },
            };
            return new BsonDocument { { "cursor", cursor }, { "ok", 1.0 } };
        }

        private static BsonDocument WriteReply(int n, BsonArray writeErrors)
        {
            var reply = new BsonDocument("n", n);
            if (writeErrors.Count > 0)
            {
                reply.Add("writeErrors", writeErrors);
            }
            reply.Add("ok", 1.0);
            return reply;
        }

        private static BsonDocument Ok()
        {
            return new BsonDocument("ok", 1.0);
        }

        private static BsonDocument Error(int code, string codeName, string message)
        {
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };
        }
    }
}
