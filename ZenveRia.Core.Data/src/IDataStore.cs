/*
 * Declares the persistence contract the data layer works against: customers, chambers, their
 * configurations, raw and readable chamber data, export requests, roles, users, sessions, password
 * reset tokens, site settings and email notification state. Chambers are keyed by ObjectId in some
 * calls and by string in others, and users and sessions by Guid. Implementations own the storage;
 * callers see only these methods.
 */
using System;
using System.Collections.Generic;
using ZenveRia.Core.Data.Enums;
using MongoDB.Bson;

namespace ZenveRia.Core.Data
{
    public interface IDataStore
    {
        #region Methods

        // Customers
        IEnumerable<Customer> GetCustomers();
        Customer GetCustomer(string customerId);
        Customer AddCustomer(string customerName);
        void UpdateCustomer(Customer customer);
        void DeleteCustomer(string customerId);

        // Chambers
        IEnumerable<Chamber> GetChambers(string customerId);
        IEnumerable<Chamber> GetAllChambers();
        Chamber GetChamberBySerialNumber(string customerId, string serialNumber);
        /// <summary>
        /// Finds a chamber from an export request instead of an id; ExportRequest.GetChamber
        /// forwards to this overload.
        /// </summary>
        Chamber GetChamber(ExportRequest exportRequest);
        Chamber GetChamber(string chamberId);
        Chamber AddChamber(string customerId, string serialNumber);
        void UpdateChamber(Chamber chamber);
        void DeleteChamber(string chamberId);
        void DeleteChamberData(string chamberId);

        // Chamber Configurations
        IEnumerable<Config> GetChamberConfigurations(ObjectId chamberId);
        Config GetChamberConfiguration(ObjectId configId);
        /// <summary>
        /// Takes the configuration as seven separate strings and returns the created Config.
        /// </summary>
        Config AddChamberConfiguration(Chamber chamber, string dataTags, string outputTypes, string inputTypes, string slotTypes, string inputNames, string inputUnits, string alarmValues);

        // Chamber Data
        IEnumerable<DeviceData> GetChamberData(ObjectId chamberId, DateTime startDate, DateTime endDate);
        DeviceData GetChamberPrevData(ObjectId chamberId, DateTime startDate);
        DeviceData GetChamberNextData(ObjectId chamberId, DateTime endDate);
        /// <summary>
        /// Adds data for a chamber from one text line; how the line is parsed belongs to the
        /// implementation.
        /// </summary>
        void AddChamberData(Chamber chamber, string dataLine);

        // Chamber Data (Readable)
        IEnumerable<ChamberData> GetChamberDataReadable(ObjectId chamberId);
        /// <summary>
        /// Readable data can be filtered by timestamps given as long values and by input names, or
        /// fetched by date range, counted, or read as the first or last entry.
        /// </summary>
        IEnumerable<ChamberData> GetChamberDataReadable(ObjectId chamberId, IEnumerable<long> timestamps, IEnumerable<string> inputs);
        IEnumerable<ChamberData> GetChamberDataReadableLimited(ObjectId chamberId, IEnumerable<long> timestamps);
        ChamberData GetChamberDataReadableSingle(ObjectId chamberId, long timestamp, int index, IEnumerable<string> inputs, IEnumerable<string> outputs);
        ChamberData GetFirstChamberDataReadable(ObjectId chamberId);
        ChamberData GetLastChamberDataReadable(ObjectId chamberId);
        long GetChamberDataReadableCount(ObjectId chamberId);
        IEnumerable<ChamberData> GetChamberDataReadable(ObjectId chamberId, DateTime startDate, DateTime endDate);

        // Export Requests
        IEnumerable<ExportRequest> GetExportRequests(string customerId);
        IEnumerable<ExportRequest> GetExportRequests(IEnumerable<Chamber> chambers);
        IEnumerable<ExportRequest> GetUserExportRequests(Guid userId);
        IEnumerable<ExportRequest> GetAllExportRequests();
        ExportRequest GetExportRequest(string customerId, string exportId);
        ExportRequest AddExportRequest(string userId, string customerId, string description, ObjectId chamberId, DateTime startDate, DateTime endDate);
        void DeleteExportRequest(string customerId, string exportId);

        // Roles
        IEnumerable<Role> GetRoles();
        Role GetRole(string roleId);
        void AddRole(string roleName, string roleDescription);
        void RemoveRole(string roleId);

        // Users
        IEnumerable<User> GetUsers();
        IEnumerable<User> GetChamberActiveUsers(string chamberId);
        void AddUser(IUser user);
        void DeleteUser(IUser user);
        void UpdateUser(IUser user);

        // User Sessions
        Guid CreateUserSession(Guid userId);
        /// <summary>
        /// Removal is keyed by the user id, not by the session id.
        /// </summary>
        void RemoveUserSession(Guid userId);
        Guid? GetUserForSession(Guid sessionId);

        // Password Reset Tokens
        Guid CreatePasswordResetToken(Guid userId);
        Guid? GetUserForResetToken(Guid token);
        /// <summary>
        /// Like sessions, tokens are removed by user id rather than by token.
        /// </summary>
        void RemoveResetToken(Guid userId);

        // Site Settings
        string GetDataServiceAddress();
        void SetDataServiceAddress(string address);

        // Email Notification Settings
        EmailNotificationSettings GetEmailNotificationSettings(string userId);

        void SaveEmailNotificationSettings(EmailNotificationSettings settings);

        /// <summary>
        /// Changes only the two send times, each of which may be null.
        /// </summary>
        void UpdateEmailNotificationTimestamps(
            string userId,
            DateTime? lastAlarmNotificationTime,
            DateTime? lastStatusNotificationTime);

        /// <summary>
        /// Alarm email count and alarm flag are set per chamber by string id; ResetAlarmEmailsSent
        /// takes no arguments.
        /// </summary>
        void UpdateChamberAlarmEmailsSent(string chamberId, int alarmEmailsSent);
        void UpdateChamberAlarmStatus(string chamberId, bool alarmStatus);
        void ResetAlarmEmailsSent();
        #endregion
    }
}
