// Stand-in for the Cryptolens licence server client. It always refuses: no key, setting or date
// makes it accept, so a strategy built against it runs unlicensed.
using System;

namespace Cryptolens.Licensing
{
    public sealed class LicenseServerResponse
    {
        public LicenseServerResponse(bool accepted, string message, DateTime? expiresUtc)
        {
            Accepted = accepted;
            Message = message;
            ExpiresUtc = expiresUtc;
        }

        public bool Accepted { get; }
        public string Message { get; }
        public DateTime? ExpiresUtc { get; }
    }

    public static class LicenseServer
    {
        public static LicenseServerResponse Activate(string key)
        {
            string why = string.IsNullOrWhiteSpace(key)
                ? "No license key entered."
                : "License server unavailable: this build's licence client is a stand-in that refuses every key.";
            return new LicenseServerResponse(false, why, null);
        }
    }
}
