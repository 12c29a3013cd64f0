/*
 * Options holder carrying one settable Secret string, null unless assigned.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dalnono.LiveTrading.Abstractions;

namespace Dalnono.Host.LiveTrading;

public sealed class CredentialFingerprintOptions
{
    public string Secret { get; set; }
}
