using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenveRia.Core.Data
{
    /// <summary>
    /// Evaluates chamber authorization from explicit user identity inputs (claims, customer scope, and
    /// chamber assignments). Use <see cref="CanAccessChamber(System.Collections.Generic.IEnumerable{string},string,System.Collections.Generic.IEnumerable{string},string,string)"/>
    /// from MVC when you have a <see cref="System.Security.Claims.ClaimsPrincipal"/> and assigned chamber
    /// ids (JSON API authorize filters).
    /// </summary>
    public static class UserChamberAccess
    {
        /// <summary>
        /// Site administrator, evaluated against explicit role claims. Per the agreed user model,
        /// "cloud admins" and "site admins" are implemented as exactly these string values.
        /// </summary>
        public static bool IsSiteAdmin(IEnumerable<string> claims)
        {
            // Names are matched ignoring case, so "admin" counts. Either name is enough.
            return HasAnyClaim(claims, new[] { "Admin", "SiteAdmin" });
        }

        /// <summary>
        /// Customer administrator. Per the agreed user model, "customer admins" are implemented as
        /// exactly these string values. A user identified as a site admin is treated as a full-access
        /// role rather than a pure customer admin.
        /// </summary>
        public static bool IsCustomerAdmin(IEnumerable<string> claims)
        {
            // A user holding both a site and a customer claim counts only as a site admin.
            if (IsSiteAdmin(claims))
                return false;

            return HasAnyClaim(claims, new[] { "Customer", "CustAdmin" });
        }

        /// <summary>
        /// Evaluates explicit user identity inputs rather than mutable global user state. Site admins
        /// may access any chamber. Customer admins may access chambers assigned to the same customer.
        /// Standard users must have the chamber explicitly assigned.
        /// </summary>
        public static bool CanAccessChamber(
            IEnumerable<string> userClaims,
            string userCustomerId,
            IEnumerable<string> assignedChamberIds,
            string chamberId,
            string chamberCustomerId)
        {
            if (IsSiteAdmin(userClaims))
                return true;

            if (IsCustomerAdmin(userClaims))
            {
                // Customer admins return here without checking assigned chambers. A missing
                // customer id on either side denies access, even for an assigned chamber, and two
                // empty ids never match.
                return !string.IsNullOrEmpty(userCustomerId)
                    && !string.IsNullOrEmpty(chamberCustomerId)
                    && string.Equals(userCustomerId, chamberCustomerId, StringComparison.OrdinalIgnoreCase);
            }

            // Standard users need a non-empty chamber id found in their list, ignoring case. A
            // null list denies access.
            if (string.IsNullOrEmpty(chamberId) || assignedChamberIds == null)
                return false;

            return assignedChamberIds.Contains(chamberId, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the authenticated user may access the chamber described by <paramref name="chamberId"/> and
        /// <paramref name="chamberCustomerId"/>.
        /// </summary>
        public static bool CanAccessChamber(IUser user, string chamberId, string chamberCustomerId)
        {
            // A null user is always denied.
            if (user == null)
                return false;

            return CanAccessChamber(
                user.UserClaims,
                user.CustomerId,
                user.Chambers,
                chamberId,
                chamberCustomerId);
        }

        /// <summary>
        /// Evaluates chamber authorization from explicit claim, customer, and chamber assignment values.
        /// This is useful when authorization filters have already extracted those identity details from
        /// the current principal and need a small, focused decision without mutable application state.
        /// </summary>
        public static bool IsAuthorizedForChamber(
            IEnumerable<string> userClaims,
            string userCustomerId,
            IEnumerable<string> assignedChamberIds,
            string chamberId,
            Chamber chamber)
        {
            if (IsSiteAdmin(userClaims))
                return true;

            // Unlike CanAccessChamber, a customer admin who fails the customer match still goes on
            // to the assignment check. A null chamber.CustomerId never matches.
            if (IsCustomerAdmin(userClaims) && chamber != null
                && !string.IsNullOrEmpty(userCustomerId)
                && string.Equals(userCustomerId, chamber.CustomerId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.IsNullOrEmpty(chamberId) || assignedChamberIds == null)
                return false;

            return assignedChamberIds.Contains(chamberId, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Evaluates whether chamber edit operations are allowed for the current user identity.
        /// This intentionally treats only "Admin"/"SiteAdmin" and "Customer"/"CustAdmin" claims as
        /// administrative privileges. Locked chambers remain editable for privileged accounts only.
        /// </summary>
        public static bool CanEditChamber(IEnumerable<string> userClaims, string userCustomerId, Chamber chamber)
        {
            if (IsSiteAdmin(userClaims))
                return true;

            // Only site admins may edit a locked chamber or get past a null one.
            if (chamber == null || chamber.Locked)
                return false;

            // Standard users never edit, even chambers assigned to them.
            return IsCustomerAdmin(userClaims)
                && !string.IsNullOrEmpty(userCustomerId)
                && string.Equals(userCustomerId, chamber.CustomerId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Site admins may lock or unlock any other user. Customer admins may do so only within
        /// their own non-empty customer. No one can act on themselves.
        /// </summary>
        public static bool CanLockOrUnlockUser(
            IEnumerable<string> actorClaims,
            string actorUserId,
            string actorCustomerId,
            string targetUserId,
            string targetCustomerId)
        {
            // Empty ids are refused before any role check.
            if (string.IsNullOrEmpty(actorUserId) || string.IsNullOrEmpty(targetUserId))
                return false;

            // The self-check ignores case and applies to site admins too.
            if (string.Equals(actorUserId, targetUserId, StringComparison.OrdinalIgnoreCase))
                return false;

            if (IsSiteAdmin(actorClaims))
                return true;

            if (!IsCustomerAdmin(actorClaims))
                return false;

            return !string.IsNullOrEmpty(actorCustomerId)
                && !string.IsNullOrEmpty(targetCustomerId)
                && string.Equals(actorCustomerId, targetCustomerId, StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasAnyClaim(IEnumerable<string> claims, params string[] names)
        {
            // Null claims, or no names to look for, mean no match. Null or empty claim entries are
            // ignored.
            if (claims == null || names == null || names.Length == 0)
                return false;

            return claims.Any(claim => !string.IsNullOrEmpty(claim) && names.Any(name => string.Equals(claim, name, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
