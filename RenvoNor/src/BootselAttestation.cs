/*
 * Holds the string fields of one BOOTSEL attestation, each empty by default.
 */
using System.Security.Cryptography;
namespace RenvoNor;

sealed class BootselAttestation {
    public string Device = "";
    public string CardIdentity = "";
    public string DeviceId = "";
    public string PolicyId = "";
    public string Evidence = "";
    public string ConfirmedUtc = "";
}
