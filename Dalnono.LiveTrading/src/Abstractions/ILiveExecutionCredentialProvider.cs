/*
 * Returns the execution credential for a credential id and execution mode.
 */
namespace Dalnono.LiveTrading.Abstractions;

public interface ILiveExecutionCredentialProvider
{
    LiveExecutionCredential GetCredential(string credentialId, string executionMode);
}
