/*
 * Data types for sign-in: the live session, the outcome of one login attempt, and the cache kept
 * between runs, which holds the owner's session with an optional offline password hash, the last
 * employee's session, and a list of employees with the time it was filled.
 */
using System;
using System.Collections.Generic;

namespace Aplicactie_brutarie.Services
{
    /// <summary>
    /// The signed-in user; Actor is "owner" or "employee", and only an owner has a refresh token.
    /// </summary>
    public sealed class SessionInfo
    {
        public string Actor { get; set; } = "";
        public int UserId { get; set; }
        public string? Username { get; set; }
        public string? Email { get; set; }
        public string FullName { get; set; } = "";
        public string Role { get; set; } = "";
        public int CompanyId { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        /// <summary>
        /// Not nullable, so when never set it holds DateTime.MinValue, which any comparison with
        /// the current time reads as long past.
        /// </summary>
        public DateTime AccessTokenExpiresAt { get; set; }
        public DateTime? RefreshTokenExpiresAt { get; set; }
        public DateTime? LastOnlineSyncAt { get; set; }
        public bool IsOffline { get; set; }
    }

    /// <summary>
    /// Success and RequiresTwoFactor are separate flags, both false by default, so a caller has to
    /// check both to tell a failure from a pending second step.
    /// </summary>
    public sealed class LoginResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public bool RequiresTwoFactor { get; set; }
        public string? TempEmail { get; set; }
    }

    /// <summary>
    /// What session.dat holds between runs.
    /// </summary>
    public sealed class SessionCacheDto
    {
        public OwnerSessionDto? Owner { get; set; }
        public LastEmployeeDto? LastEmployee { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, while its update time stays null until set, so
        /// an empty cache can be told apart from one that was filled and found empty.
        /// </summary>
        public List<EmployeeInfo> EmployeeListCache { get; set; } = new();
        public DateTime? EmployeeListCacheUpdatedAt { get; set; }
    }

    public sealed class OwnerSessionDto
    {
        public int UserId { get; set; }
        public string Email { get; set; } = "";
        public int CompanyId { get; set; }
        public string Role { get; set; } = "";
        public string FullName { get; set; } = "";
        public string AccessToken { get; set; } = "";
        /// <summary>
        /// Unlike SessionInfo, the owner's refresh token and its expiry are not nullable here, so
        /// an unset owner session still has "" and DateTime.MinValue in them.
        /// </summary>
        public string RefreshToken { get; set; } = "";
        public DateTime AccessExpiresAt { get; set; }
        public DateTime RefreshExpiresAt { get; set; }
        /// <summary>
        /// Null until the owner has signed in online with a password, which offline sign-in needs.
        /// </summary>
        public OfflineHash? OfflineHash { get; set; }
    }

    /// <summary>
    /// Holds only an access token and its expiry, with no refresh token or password hash, so this
    /// session cannot be renewed or checked offline from these fields alone.
    /// </summary>
    public sealed class LastEmployeeDto
    {
        public int UserId { get; set; }
        public string Username { get; set; } = "";
        public string FullName { get; set; } = "";
        public string Role { get; set; } = "";
        public int CompanyId { get; set; }
        public string AccessToken { get; set; } = "";
        public DateTime AccessExpiresAt { get; set; }
    }

    /// <summary>
    /// PBKDF2-SHA256 hash of the owner's password, both parts in Base64.
    /// </summary>
    public sealed class OfflineHash
    {
        public string SaltB64 { get; set; } = "";
        public string HashB64 { get; set; } = "";
        /// <summary>
        /// Kept beside the salt and hash so that a check can rerun PBKDF2 with the same count; it
        /// is 0 until set.
        /// </summary>
        public int Iterations { get; set; }
    }

    /// <summary>
    /// Uses Id where SessionInfo and the session records use UserId.
    /// </summary>
    public sealed class EmployeeInfo
    {
        public int Id { get; set; }
        public string Username { get; set; } = "";
        public string FullName { get; set; } = "";
        public string Role { get; set; } = "";
    }
}
