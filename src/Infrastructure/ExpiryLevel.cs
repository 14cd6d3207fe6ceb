/*
 * Four expiry levels, with Unknown as the zero default.
 */
using Iptv.Models;

namespace Iptv.Infrastructure;

public enum ExpiryLevel { Unknown = 0, Ok = 1, Soon = 2, Expired = 3 }
