/*
 * Represents a user both to the data layer (IUser) and to Nancy security (IUserIdentity); Claims
 * exposes the UserClaims list that AddClaim and RemoveClaim edit. One constructor creates a new,
 * enabled user with a fresh id from an already hashed password. The other copies an IUser and
 * replaces null claim and chamber lists with empty ones. Chamber access is decided by
 * UserChamberAccess, and the right to manage other users is decided from claims and customer ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.Security;
using PasswordHashTool;
using ZenveRia.Core.Data;

namespace ZenveRia.Core.Web.Services.Authentication
{
    public class UserIdentity : IUser, IUserIdentity
    {
        public UserIdentity(string userName, string passwordHash)
        {
            UserId = Guid.NewGuid();
            UserName = userName;
            // Takes a hash, not a plain password, unlike SetPassword, which hashes its argument.
            Password = passwordHash;
            Enabled = true;
            UserClaims = new List<string>();
            Chambers = new List<string>();
        }

        public UserIdentity(IUser user)
        {
            UserId = user.UserId;
            UserName = user.UserName;
            Password = user.Password;
            CustomerId = user.CustomerId;
            EmailAddress = user.EmailAddress;
            FirstName = user.FirstName;
            LastName = user.LastName;
            Enabled = user.Enabled;
            // Null lists from the store become empty, so Claims and AddClaim never meet null.
            UserClaims = user.UserClaims ?? new List<string>();
            Chambers = user.Chambers ?? new List<string>();
        }

        public Guid UserId { get; set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }
        public string CustomerId { get; set; }
        public string EmailAddress { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool Enabled { get; set; }
        public List<string> UserClaims { get; set; }
        public List<string> Chambers { get; set; }

        public IEnumerable<string> Claims
        {
            get { return UserClaims; }
        }

        public void AddClaim(string claim)
        {
            // Keeps each claim only once: adding "admin" twice stores it once.
            if (!UserClaims.Contains(claim))
            {
                UserClaims.Add(claim);
            }
        }

        public void RemoveClaim(string claim)
        {
            // Removing a claim the user lacks does nothing.
            UserClaims.Remove(claim);
        }

        public void SetUserName(string userName)
        {
            UserName = userName;
        }

        public void SetPassword(string password)
        {
            // Callers pass the plain password; only its hash is kept.
            Password = PasswordHashManager.CreateHash(password);
        }

        public IEnumerable<Chamber> GetChambers(IDataStore db)
        {
            // Loads every chamber and keeps those that UserChamberAccess allows for this user,
            // given the chamber's id as a string and its customer id.
            return db.GetAllChambers().Where(c => UserChamberAccess.CanAccessChamber(this, c.Id.ToString(), c.CustomerId)).ToList();
        }

        public bool IsAuthorizedForChamber(string chamberId, IDataStore db)
        {
            return UserChamberAccess.IsAuthorizedForChamber(UserClaims, CustomerId, Chambers, chamberId, db.GetChamber(chamberId));
        }

        // A site administrator manages every user, a customer administrator the users of his customer but its site administrators
        public bool CanManageUser(UserIdentity user)
        {
            // Example: a user with "customer" and CustomerId "c1" may manage a "c1" user with only
            // "user", but not a "c1" user holding "admin", nor any user of another customer.
            return this.HasClaim("admin") || (this.HasClaim("customer") && CustomerId == user.CustomerId && !user.HasClaim("admin"));
        }
    }
}
