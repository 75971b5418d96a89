/*
 * Stores and reads the whole system's data in MongoDB: customers, chambers and their
 * configurations, raw and per-minute chamber data, export requests, roles, users, sessions, reset
 * tokens and settings, each in its own collection. The static constructor registers the class maps
 * before any instance touches those types, and the instance constructor binds every collection
 * once. AddChamberData is the main write path. It splits a data line by the tags of the chamber's
 * current configuration, appends the raw line to a DeviceData container and writes the minute's
 * scaled values into a ChamberData container. It then updates and saves the Chamber object that
 * was passed in. Callers that keep that Chamber see its changed CurrentConfig, CurrentDataId and
 * status, because the methods change it in place before replacing it in the store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using ZenveRia.Core.Data.Exceptions;

namespace ZenveRia.Core.Data
{
    public class DataStore : IDataStore
    {
        /// <summary>
        /// Customer ids draw from these 36 characters, so 6 characters give 36^6 = 2,176,782,336
        /// possible ids.
        /// </summary>
        private const string CustomerIdCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        private const int CustomerIdLength = 6;

        private readonly IMongoCollection<Customer> customers;
        private readonly IMongoCollection<Chamber> chambers;
        private readonly IMongoCollection<Config> configurations;
        private readonly IMongoCollection<DeviceData> deviceData;
        private readonly IMongoCollection<ChamberData> chamberData;
        private readonly IMongoCollection<ExportRequest> exportRequests;
        private readonly IMongoCollection<Role> roles;
        private readonly IMongoCollection<User> users;
        private readonly IMongoCollection<UserSession> userSessions;
        private readonly IMongoCollection<ResetToken> resetTokens;
        private readonly IMongoCollection<Settings> settings;
        private readonly IMongoCollection<EmailNotificationSettings> emailNotificationSettings;

        #region Constructors

        /// <summary>
        /// Runs once, before the first DataStore is made. The driver throws when a class map is
        /// registered twice, and a static constructor rules that out.
        /// </summary>
        static DataStore()
        {
            // Config and ChamberData have no constructor the driver can match to their members
            BsonClassMap.RegisterClassMap<Config>(cm =>
            {
                cm.AutoMap();
                // The member accesses in the lambda tell the driver which stored fields feed the
                // constructor's three arguments; the remaining mapped members are set after
                // construction.
                cm.MapCreator(c => new Config(c.Id, c.ChamberId, c.Configuration));
            });
            BsonClassMap.RegisterClassMap<ChamberData>(cm =>
            {
                cm.AutoMap();
                // Builds ChamberData without running any constructor or field initializer, so
                // members absent from the document stay at their defaults. This is what the Inputs
                // and Lights of projected results hold when the projection leaves them out.
                cm.SetCreator(() => RuntimeHelpers.GetUninitializedObject(typeof(ChamberData)));
            });
            // One settings document per user, keyed by the user's id
            BsonClassMap.RegisterClassMap<EmailNotificationSettings>(cm =>
            {
                cm.AutoMap();
                // UserId becomes the stored _id, so the server's unique _id index holds one
                // document per user, and lookups by UserId query _id.
                cm.MapIdMember(s => s.UserId);
            });
        }

        /// <summary>
        /// The same time-out bounds both opening a connection and finding a server, so an
        /// unreachable server fails after about timeoutSeconds.
        /// </summary>
        public DataStore(string connectionString, int timeoutSeconds)
        {
            var clientSettings = MongoClientSettings.FromConnectionString(connectionString);
            clientSettings.ConnectTimeout = TimeSpan.FromSeconds(timeoutSeconds);
            clientSettings.ServerSelectionTimeout = TimeSpan.FromSeconds(timeoutSeconds);

            // The database name comes from the path part of the connection string.
            var database = new MongoClient(clientSettings).GetDatabase(MongoUrl.Create(connectionString).DatabaseName);
            customers = database.GetCollection<Customer>("Customers");
            chambers = database.GetCollection<Chamber>("Chambers");
            configurations = database.GetCollection<Config>("Configurations");
            deviceData = database.GetCollection<DeviceData>("DeviceData");
            chamberData = database.GetCollection<ChamberData>("ChamberData");
            exportRequests = database.GetCollection<ExportRequest>("ExportRequests");
            roles = database.GetCollection<Role>("Roles");
            users = database.GetCollection<User>("Users");
            userSessions = database.GetCollection<UserSession>("UserSessions");
            resetTokens = database.GetCollection<ResetToken>("ResetTokens");
            settings = database.GetCollection<Settings>("Settings");
            emailNotificationSettings = database.GetCollection<EmailNotificationSettings>("EmailNotificationSettings");
        }

        #endregion

        public static ObjectId GenerateNewId()
        {
            return ObjectId.GenerateNewId();
        }

        #region Customers

        public IEnumerable<Customer> GetCustomers()
        {
            // An always-true filter returns every customer, ordered by name.
            return customers.Find(c => true).SortBy(c => c.CustomerName).ToList();
        }

        public Customer GetCustomer(string customerId)
        {
            // Returns null when no customer has that id.
            return customers.Find(c => c.Id == customerId).FirstOrDefault();
        }

        public Customer AddCustomer(string customerName)
        {
            // Names are compared by exact equality, so a name that differs only in letter case
            // counts as a different customer.
            if (customers.Find(c => c.CustomerName == customerName).Any())
            {
                throw new CustomerExistsException($"A customer named '{customerName}' already exists.");
            }

            string id;
            do
            {
                // Builds a random 6-character id such as "K3Z09A" and draws again while a customer
                // with that id already exists.
                id = new string(Enumerable.Range(0, CustomerIdLength)
                    .Select(i => CustomerIdCharacters[Random.Shared.Next(CustomerIdCharacters.Length)]).ToArray());
            }
            while (GetCustomer(id) != null);

            var customer = new Customer { Id = id, CustomerName = customerName };
            customers.InsertOne(customer);
            return customer;
        }

        public void UpdateCustomer(Customer customer)
        {
            // Leaves out the customer's own document, so saving a customer with an unchanged name
            // passes the check.
            if (customers.Find(c => c.CustomerName == customer.CustomerName && c.Id != customer.Id).Any())
            {
                throw new CustomerExistsException($"A customer named '{customer.CustomerName}' already exists.");
            }

            // There is no upsert, so an id that is not stored writes nothing.
            customers.ReplaceOne(c => c.Id == customer.Id, customer);
        }

        public void DeleteCustomer(string customerId)
        {
            // Removes only the customer document; chambers, users and export requests carrying
            // this CustomerId are left as they are.
            customers.DeleteOne(c => c.Id == customerId);
        }

        #endregion

        #region Chambers

        public IEnumerable<Chamber> GetChambers(string customerId)
        {
            return chambers.Find(c => c.CustomerId == customerId).ToList();
        }

        public IEnumerable<Chamber> GetAllChambers()
        {
            return chambers.Find(c => true).ToList();
        }

        /// <summary>
        /// A serial number is looked up within one customer, so the same serial under two customers
        /// names two different chambers.
        /// </summary>
        public Chamber GetChamberBySerialNumber(string customerId, string serialNumber)
        {
            return chambers.Find(c => c.CustomerId == customerId && c.SerialNumber == serialNumber).FirstOrDefault();
        }

        public Chamber GetChamber(ExportRequest exportRequest)
        {
            return GetChamber(exportRequest.ChamberId);
        }

        public Chamber GetChamber(string chamberId)
        {
            // Chamber ids are ObjectIds. A string that does not parse as one gives null instead of
            // an exception.
            return ObjectId.TryParse(chamberId, out ObjectId id) ? GetChamber(id) : null;
        }

        private Chamber GetChamber(ObjectId chamberId)
        {
            return chambers.Find(c => c.Id == chamberId).FirstOrDefault();
        }

        public Chamber AddChamber(string customerId, string serialNumber)
        {
            var chamber = new Chamber(customerId, serialNumber);
            chambers.InsertOne(chamber);
            return chamber;
        }

        public void UpdateChamber(Chamber chamber)
        {
            chambers.ReplaceOne(c => c.Id == chamber.Id, chamber);
        }

        /// <summary>
        /// Removes the chamber and then its raw and readable data. Its configurations and export
        /// requests stay, and an unparsable id does nothing.
        /// </summary>
        public void DeleteChamber(string chamberId)
        {
            if (ObjectId.TryParse(chamberId, out ObjectId id))
            {
                chambers.DeleteOne(c => c.Id == id);
                DeleteChamberData(chamberId);
            }
        }

        /// <summary>
        /// The chamber document and its configurations remain. If the chamber's CurrentDataId
        /// pointed at a deleted container, the next AddChamberData finds nothing there and starts a
        /// new one.
        /// </summary>
        public void DeleteChamberData(string chamberId)
        {
            if (ObjectId.TryParse(chamberId, out ObjectId id))
            {
                deviceData.DeleteMany(d => d.ChamberId == id);
                chamberData.DeleteMany(d => d.ChamberId == id);
            }
        }

        #endregion

        #region Chamber Configurations

        public IEnumerable<Config> GetChamberConfigurations(ObjectId chamberId)
        {
            // Returns the chamber's configurations oldest first by ConfigDate.
            return configurations.Find(c => c.ChamberId == chamberId).SortBy(c => c.ConfigDate).ToList();
        }

        public Config GetChamberConfiguration(ObjectId configId)
        {
            return configurations.Find(c => c.Id == configId).FirstOrDefault();
        }

        /// <summary>
        /// dataTags is the comma-separated tag list that AddChamberData later pairs with each data
        /// line. The configuration is inserted first, then set as the chamber's CurrentConfig and
        /// saved, so from that point on new data lines are parsed with it.
        /// </summary>
        public Config AddChamberConfiguration(Chamber chamber, string dataTags, string outputTypes, string inputTypes, string slotTypes, string inputNames, string inputUnits, string alarmValues)
        {
            var config = new Config(GenerateNewId(), chamber.Id, dataTags);
            config.UpdateOutputs(outputTypes);
            config.UpdateInputs(inputTypes, slotTypes, inputNames, inputUnits);
            config.UpdateAlarms(alarmValues);
            configurations.InsertOne(config);

            chamber.CurrentConfig = config;
            UpdateChamber(chamber);
            return config;
        }

        #endregion

        #region Chamber Data

        public IEnumerable<DeviceData> GetChamberData(ObjectId chamberId, DateTime startDate, DateTime endDate)
        {
            // Both ends of the range are inclusive, and results come in ascending Timestamp order.
            return deviceData.Find(d => d.ChamberId == chamberId && d.Timestamp >= startDate && d.Timestamp <= endDate)
                .SortBy(d => d.Timestamp).ToList();
        }

        public DeviceData GetChamberPrevData(ObjectId chamberId, DateTime startDate)
        {
            // Returns the newest raw container that starts strictly before startDate, or null if
            // there is none.
            return deviceData.Find(d => d.ChamberId == chamberId && d.Timestamp < startDate)
                .SortByDescending(d => d.Timestamp).FirstOrDefault();
        }

        public DeviceData GetChamberNextData(ObjectId chamberId, DateTime endDate)
        {
            // Returns the oldest raw container that starts strictly after endDate, or null if
            // there is none.
            return deviceData.Find(d => d.ChamberId == chamberId && d.Timestamp > endDate)
                .SortBy(d => d.Timestamp).FirstOrDefault();
        }

        /// <summary>
        /// Requires chamber.CurrentConfig to be set. The tags Year, Month, Day, Hour and Minute
        /// must be present with integer values, or the parsing below throws and nothing is written.
        /// Tags and values pair up by position, only as far as the shorter list. With tags
        /// "Hour,Minute,PV_T1" and the line "14,5,21.5", the result is Hour=14, Minute=5 and
        /// PV_T1=21.5. When a tag repeats, its last value wins.
        /// </summary>
        public void AddChamberData(Chamber chamber, string dataLine)
        {
            Config config = chamber.CurrentConfig;
            string[] tags = config.Configuration.Split(',');
            string[] values = dataLine.Trim().Split(',');
            var tagDictionary = new Dictionary<string, string>();
            for (int i = 0; i < tags.Length && i < values.Length; i++)
            {
                tagDictionary[tags[i].Trim()] = values[i].Trim();
            }

            // The minute of the line, in UTC with seconds set to zero, keys both containers.
            // Impossible field values, such as a Month of 13, throw here.
            var minute = new DateTime(
                int.Parse(tagDictionary["Year"]), int.Parse(tagDictionary["Month"]), int.Parse(tagDictionary["Day"]),
                int.Parse(tagDictionary["Hour"]), int.Parse(tagDictionary["Minute"]), 0, DateTimeKind.Utc);

            // The raw line
            DeviceData device = deviceData.Find(d => d.Id == chamber.CurrentDataId).FirstOrDefault();
            // Starts a new raw container when none is current, when the current one holds DataSize
            // lines, or when the configuration changed since it began. The container's Timestamp
            // is the minute of its first line.
            if (device == null || device.Count >= DeviceData.DataSize || device.ConfigId != config.Id)
            {
                device = new DeviceData(chamber.Id, config.Id) { Timestamp = minute, DataSamples = new string[0] };
            }
            // Appends the trimmed raw line; Count is kept equal to the array length.
            device.DataSamples = device.DataSamples.Append(dataLine.Trim()).ToArray();
            device.Count = device.DataSamples.Length;
            // The upsert inserts a new container or replaces the current one whole.
            deviceData.ReplaceOne(d => d.Id == device.Id, device, new ReplaceOptions { IsUpsert = true });

            // The chamber records where the last raw line went; these values are saved with the
            // chamber at the end.
            chamber.CurrentDataId = device.Id;
            chamber.CurrentDataIndex = device.Count - 1;

            // The same minute, readable
            ChamberData readable = chamberData.Find(d => d.ChamberId == chamber.Id && d.ConfigId == config.Id)
                .SortByDescending(d => d.Timestamp).FirstOrDefault();
            // Writes to the latest readable container of this chamber and configuration while the
            // minute falls within its Size minutes from the start. With a start of 10:00 and a
            // Size of 60, minute 10:59 gives 59 and is written there, while 11:00 gives 60 and
            // starts a new container at 11:00. A minute earlier than the latest start also starts
            // a new container, and older containers are not reopened.
            if (readable == null || minute < readable.Timestamp || (minute - readable.Timestamp).TotalMinutes >= readable.Size)
            {
                // New arrays hold one slot per minute and start at zero, so minutes with no line
                // read 0.
                readable = new ChamberData(config, DeviceData.DataSize) { Timestamp = minute };
                foreach (DataChannel channel in readable.Inputs.Values)
                {
                    channel.Values = new int[readable.Size];
                    channel.SetPoints = new int[readable.Size];
                }
                foreach (DataLight light in readable.Lights.Values)
                {
                    light.Values = new int[readable.Size];
                }
            }

            // Whole minutes since the container start, which the check above keeps between 0 and
            // Size-1.
            int index = (int)(minute - readable.Timestamp).TotalMinutes;
            foreach (KeyValuePair<string, DataChannel> input in readable.Inputs)
            {
                input.Value.Values[index] = ToReadable(tagDictionary, input.Key);
                // The set point tag is the input key with its first three characters replaced by
                // "SP_", so "PV_T1" reads "SP_T1".
                input.Value.SetPoints[index] = ToReadable(tagDictionary, "SP_" + input.Key.Substring("PV_".Length));
            }
            foreach (KeyValuePair<string, DataLight> light in readable.Lights)
            {
                light.Value.Values[index] = ToReadable(tagDictionary, light.Key);
            }
            // Count marks the highest minute written plus one. A rewrite of an earlier minute
            // overwrites its slot but does not lower Count.
            readable.Count = Math.Max(readable.Count, index + 1);
            chamberData.ReplaceOne(d => d.Id == readable.Id, readable, new ReplaceOptions { IsUpsert = true });

            // The status is computed from the same tag values. One replace then saves the status
            // together with CurrentDataId and CurrentDataIndex.
            chamber.CurrentStatus.UpdateStatus(chamber, tagDictionary);
            UpdateChamber(chamber);
        }

        /// <summary>
        /// A missing or non-numeric tag gives 0. Otherwise the value is parsed with invariant
        /// culture, so "21.5" works, then multiplied by DataChannel.Multiplier and rounded with
        /// Math.Round's default to-even rule.
        /// </summary>
        private static int ToReadable(Dictionary<string, string> tagDictionary, string tag)
        {
            return tagDictionary.TryGetValue(tag, out string value)
                && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                ? (int)Math.Round(number * DataChannel.Multiplier)
                : 0;
        }

        #endregion

        #region Chamber Data (Readable)

        public IEnumerable<ChamberData> GetChamberDataReadable(ObjectId chamberId)
        {
            return chamberData.Find(d => d.ChamberId == chamberId).SortBy(d => d.Timestamp).ToList();
        }

        /// <summary>
        /// Timestamps are Unix seconds of container starts (60 means one minute after the epoch).
        /// Only containers starting exactly at one of them match, and they carry the named inputs
        /// and every light.
        /// </summary>
        public IEnumerable<ChamberData> GetChamberDataReadable(ObjectId chamberId, IEnumerable<long> timestamps, IEnumerable<string> inputs)
        {
            var dates = timestamps.Select(t => DateTime.UnixEpoch.AddSeconds(t)).ToList();
            return chamberData.Find(d => d.ChamberId == chamberId && dates.Contains(d.Timestamp))
                .Project<ChamberData>(ReadableProjection(inputs, null)).SortBy(d => d.Timestamp).ToList();
        }

        /// <summary>
        /// Keeps the containers that start no later than the newest timestamp and whose last
        /// written minute, start + (Count-1)*60 seconds, reaches the oldest one. A container
        /// starting at 0 with a Count of 60 ends at 3540 and is kept when the oldest timestamp is
        /// at most 3540. Inputs and Lights are left out. The end test runs in memory over the
        /// fetched list. An empty timestamps sequence makes Min throw.
        /// </summary>
        public IEnumerable<ChamberData> GetChamberDataReadableLimited(ObjectId chamberId, IEnumerable<long> timestamps)
        {
            // Only the containers' extents, for the requested timestamps
            long first = timestamps.Min();
            DateTime last = DateTime.UnixEpoch.AddSeconds(timestamps.Max());
            return chamberData.Find(d => d.ChamberId == chamberId && d.Timestamp <= last)
                .Project<ChamberData>(Builders<ChamberData>.Projection.Exclude(d => d.Inputs).Exclude(d => d.Lights))
                .SortBy(d => d.Timestamp).ToList()
                .Where(d => (d.Timestamp - DateTime.UnixEpoch).TotalSeconds + (d.Count - 1) * 60 >= first);
        }

        public ChamberData GetChamberDataReadableSingle(ObjectId chamberId, long timestamp, int index, IEnumerable<string> inputs, IEnumerable<string> outputs)
        {
            DateTime date = DateTime.UnixEpoch.AddSeconds(timestamp);
            // Matches only the container starting at that exact time whose Count shows the minute
            // at index as written; otherwise the result is null.
            return chamberData.Find(d => d.ChamberId == chamberId && d.Timestamp == date && d.Count > index)
                .Project<ChamberData>(ReadableProjection(inputs, outputs)).FirstOrDefault();
        }

        /// <summary>
        /// Header fields are always included. Each input tag adds "Inputs.&lt;tag&gt;", reaching
        /// into the stored Inputs document by key. A null outputs includes all lights, while an
        /// empty one includes none.
        /// </summary>
        private static ProjectionDefinition<ChamberData> ReadableProjection(IEnumerable<string> inputs, IEnumerable<string> outputs)
        {
            var projection = Builders<ChamberData>.Projection
                .Include(d => d.Id).Include(d => d.ChamberId).Include(d => d.ConfigId)
                .Include(d => d.Timestamp).Include(d => d.Count).Include(d => d.Size);
            projection = inputs.Aggregate(projection, (p, tag) => p.Include("Inputs." + tag));
            return outputs == null
                ? projection.Include(d => d.Lights)
                : outputs.Aggregate(projection, (p, tag) => p.Include("Lights." + tag));
        }

        public ChamberData GetFirstChamberDataReadable(ObjectId chamberId)
        {
            return chamberData.Find(d => d.ChamberId == chamberId).SortBy(d => d.Timestamp).FirstOrDefault();
        }

        public ChamberData GetLastChamberDataReadable(ObjectId chamberId)
        {
            return chamberData.Find(d => d.ChamberId == chamberId).SortByDescending(d => d.Timestamp).FirstOrDefault();
        }

        /// <summary>
        /// Counts readable containers, not minutes.
        /// </summary>
        public long GetChamberDataReadableCount(ObjectId chamberId)
        {
            return chamberData.CountDocuments(d => d.ChamberId == chamberId);
        }

        public IEnumerable<ChamberData> GetChamberDataReadable(ObjectId chamberId, DateTime startDate, DateTime endDate)
        {
            // Matches only containers whose start lies in the range, so a container that began
            // before startDate but covers it is not returned.
            return chamberData.Find(d => d.ChamberId == chamberId && d.Timestamp >= startDate && d.Timestamp <= endDate)
                .SortBy(d => d.Timestamp).ToList();
        }

        #endregion

        #region Export Requests

        public IEnumerable<ExportRequest> GetExportRequests(string customerId)
        {
            // Requests read back from the store get this DataStore through WithDataStore, as new
            // ones get it through the constructor in AddExportRequest.
            return WithDataStore(exportRequests.Find(e => e.CustomerId == customerId).ToList());
        }

        public IEnumerable<ExportRequest> GetExportRequests(IEnumerable<Chamber> chambers)
        {
            var chamberIds = chambers.Select(c => c.Id).ToList();
            // The chamber ids become one list for a single query, so an empty chambers sequence
            // finds no requests.
            return WithDataStore(exportRequests.Find(e => chamberIds.Contains(e.ChamberId)).ToList());
        }

        public IEnumerable<ExportRequest> GetUserExportRequests(Guid userId)
        {
            // The user id is matched in Guid's default hyphenated lowercase form, so stored
            // UserIds must use that form to be found.
            string id = userId.ToString();
            return WithDataStore(exportRequests.Find(e => e.UserId == id).ToList());
        }

        public IEnumerable<ExportRequest> GetAllExportRequests()
        {
            return WithDataStore(exportRequests.Find(e => true).ToList());
        }

        public ExportRequest GetExportRequest(string customerId, string exportId)
        {
            // Both the customer and the export id must match, so a request is found only under its
            // own customer.
            return WithDataStore(exportRequests.Find(e => e.CustomerId == customerId && e.Id == exportId).ToList()).FirstOrDefault();
        }

        public ExportRequest AddExportRequest(string userId, string customerId, string description, ObjectId chamberId, DateTime startDate, DateTime endDate)
        {
            var exportRequest = new ExportRequest(this)
            {
                Id = GenerateNewId().ToString(),
                UserId = userId,
                CustomerId = customerId,
                Description = description,
                ChamberId = chamberId,
                StartDate = startDate,
                EndDate = endDate
            };
            exportRequests.InsertOne(exportRequest);
            return exportRequest;
        }

        public void DeleteExportRequest(string customerId, string exportId)
        {
            // Scoped by customer in the same way as GetExportRequest.
            exportRequests.DeleteOne(e => e.CustomerId == customerId && e.Id == exportId);
        }

        private List<ExportRequest> WithDataStore(List<ExportRequest> requests)
        {
            requests.ForEach(e => e.SetDataStore(this));
            return requests;
        }

        #endregion

        #region Roles

        public IEnumerable<Role> GetRoles()
        {
            return roles.Find(r => true).ToList();
        }

        public Role GetRole(string roleId)
        {
            return roles.Find(r => r.Id == roleId).FirstOrDefault();
        }

        public void AddRole(string roleName, string roleDescription)
        {
            // Role ids are hex strings of new ObjectIds.
            roles.InsertOne(new Role { Id = GenerateNewId().ToString(), Name = roleName, Description = roleDescription });
        }

        public void RemoveRole(string roleId)
        {
            roles.DeleteOne(r => r.Id == roleId);
        }

        #endregion

        #region Users

        public IEnumerable<User> GetUsers()
        {
            return users.Find(u => true).ToList();
        }

        public IEnumerable<User> GetChamberActiveUsers(string chamberId)
        {
            // Matches enabled users whose Chambers array holds this chamber id.
            return users.Find(u => u.Enabled && u.Chambers.Contains(chamberId)).ToList();
        }

        public void AddUser(IUser user)
        {
            // The caller's IUser is copied into a new User that gets a fresh ObjectId as its
            // stored Id; UserId comes from the caller.
            User stored = ToUser(user);
            stored.Id = GenerateNewId();
            users.InsertOne(stored);
        }

        public void DeleteUser(IUser user)
        {
            // DeleteOne removes at most the first document with this UserId.
            users.DeleteOne(u => u.UserId == user.UserId);
        }

        public void UpdateUser(IUser user)
        {
            User stored = ToUser(user);
            // Reuses the stored document's Id, because a replacement that changes the immutable
            // _id is rejected by the server. A new Id is used only when no document exists and the
            // upsert inserts one.
            stored.Id = users.Find(u => u.UserId == user.UserId).FirstOrDefault()?.Id ?? GenerateNewId();
            users.ReplaceOne(u => u.UserId == stored.UserId, stored, new ReplaceOptions { IsUpsert = true });
        }

        private static User ToUser(IUser user)
        {
            return new User
            {
                UserId = user.UserId,
                UserName = user.UserName,
                Password = user.Password,
                CustomerId = user.CustomerId,
                EmailAddress = user.EmailAddress,
                FirstName = user.FirstName,
                LastName = user.LastName,
                Enabled = user.Enabled,
                UserClaims = user.UserClaims,
                Chambers = user.Chambers
            };
        }

        #endregion

        #region User Sessions

        public Guid CreateUserSession(Guid userId)
        {
            // Each call adds one more session for the user; the returned random SessionId is what
            // GetUserForSession looks up.
            var session = new UserSession { Id = GenerateNewId(), Timestamp = DateTime.UtcNow, SessionId = Guid.NewGuid(), UserId = userId };
            userSessions.InsertOne(session);
            return session.SessionId;
        }

        public void RemoveUserSession(Guid userId)
        {
            // Removes every session of the user at once.
            userSessions.DeleteMany(s => s.UserId == userId);
        }

        public Guid? GetUserForSession(Guid sessionId)
        {
            // Returns null for an unknown session. The Timestamp is not checked here.
            return userSessions.Find(s => s.SessionId == sessionId).FirstOrDefault()?.UserId;
        }

        #endregion

        #region Password Reset Tokens

        public Guid CreatePasswordResetToken(Guid userId)
        {
            // Works like sessions: each call adds a token, and RemoveResetToken clears all of the
            // user's tokens.
            var token = new ResetToken { Id = GenerateNewId(), Timestamp = DateTime.UtcNow, Token = Guid.NewGuid(), UserId = userId };
            resetTokens.InsertOne(token);
            return token.Token;
        }

        public Guid? GetUserForResetToken(Guid token)
        {
            return resetTokens.Find(t => t.Token == token).FirstOrDefault()?.UserId;
        }

        public void RemoveResetToken(Guid userId)
        {
            resetTokens.DeleteMany(t => t.UserId == userId);
        }

        #endregion

        #region Site Settings

        public string GetDataServiceAddress()
        {
            // Site settings live in whichever document is found first; null when none is stored.
            return settings.Find(s => true).FirstOrDefault()?.DataServiceAddress;
        }

        public void SetDataServiceAddress(string address)
        {
            // Creates the settings document with a new id when none exists, and the upsert inserts
            // it.
            Settings current = settings.Find(s => true).FirstOrDefault() ?? new Settings { Id = GenerateNewId() };
            current.DataServiceAddress = address;
            settings.ReplaceOne(s => s.Id == current.Id, current, new ReplaceOptions { IsUpsert = true });
        }

        #endregion

        #region Email Notification Settings

        public EmailNotificationSettings GetEmailNotificationSettings(string userId)
        {
            return emailNotificationSettings.Find(s => s.UserId == userId).FirstOrDefault();
        }

        public void SaveEmailNotificationSettings(EmailNotificationSettings settings)
        {
            // The timestamps are kept by UpdateEmailNotificationTimestamps alone
            EmailNotificationSettings stored = GetEmailNotificationSettings(settings.UserId);
            // Copies the stored timestamps onto the caller's object, null when nothing is stored,
            // so a save cannot change them. The caller's object is changed in place.
            settings.LastAlarmNotificationTime = stored?.LastAlarmNotificationTime;
            settings.LastStatusNotificationTime = stored?.LastStatusNotificationTime;
            emailNotificationSettings.ReplaceOne(s => s.UserId == settings.UserId, settings, new ReplaceOptions { IsUpsert = true });
        }

        public void UpdateEmailNotificationTimestamps(string userId, DateTime? lastAlarmNotificationTime, DateTime? lastStatusNotificationTime)
        {
            // There is no upsert, so a user without stored settings gets nothing written. Both
            // fields are always set, so passing null clears one.
            emailNotificationSettings.UpdateOne(s => s.UserId == userId, Builders<EmailNotificationSettings>.Update
                .Set(s => s.LastAlarmNotificationTime, lastAlarmNotificationTime)
                .Set(s => s.LastStatusNotificationTime, lastStatusNotificationTime));
        }

        /// <summary>
        /// Sets a single nested field of the stored chamber without replacing the whole document;
        /// Chamber objects already loaded keep their old value.
        /// </summary>
        public void UpdateChamberAlarmEmailsSent(string chamberId, int alarmEmailsSent)
        {
            UpdateChamberStatus(chamberId, Builders<Chamber>.Update.Set(c => c.CurrentStatus.AlarmEmailsSent, alarmEmailsSent));
        }

        public void UpdateChamberAlarmStatus(string chamberId, bool alarmStatus)
        {
            UpdateChamberStatus(chamberId, Builders<Chamber>.Update.Set(c => c.CurrentStatus.AlarmStatus, alarmStatus));
        }

        /// <summary>
        /// An unparsable chamber id updates nothing.
        /// </summary>
        private void UpdateChamberStatus(string chamberId, UpdateDefinition<Chamber> update)
        {
            if (ObjectId.TryParse(chamberId, out ObjectId id))
            {
                chambers.UpdateOne(c => c.Id == id, update);
            }
        }

        public void ResetAlarmEmailsSent()
        {
            // Zeroes the count for every chamber in one update.
            chambers.UpdateMany(c => true, Builders<Chamber>.Update.Set(c => c.CurrentStatus.AlarmEmailsSent, 0));
        }

        #endregion
    }
}
