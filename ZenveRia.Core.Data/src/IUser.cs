/*
 * Describes a user account as the store and access checks see it: identity, login, customer,
 * contact details, enabled flag, claims and assigned chamber ids.
 */
using System;
using System.Collections.Generic;

namespace ZenveRia.Core.Data
{
    public interface IUser
    {
        #region Properties

        Guid UserId { get; set; }

        /// <summary>
        /// UserName and Password are read-only here, unlike the other members.
        /// </summary>
        string UserName { get; }

        string Password { get; }

        string CustomerId { get; set; }

        string EmailAddress { get; set; }

        string FirstName { get; set; }

        string LastName { get; set; }

        bool Enabled { get; set; }

        List<string> UserClaims { get; set; }

        List<string> Chambers { get; set; }

        #endregion
    }
}
