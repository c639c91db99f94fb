using System;
using System.Collections.Generic;

namespace WeldeRex.Server.Licensing
{
    /// <summary>Configuration for the licence gate. Every field is an
    /// init-settable seam so tests can substitute a fake device identity,
    /// a different allow-list, and a controlled clock without touching the
    /// process's real environment.</summary>
    public sealed class LicenceGateOptions
    {
        /// <summary>The Ed25519 public keys honoured when verifying a
        /// licence file. Defaults to the embedded <see cref="LicenceKeys"/>
        /// allow-list; tests substitute a throwaway key pair.</summary>
        public IReadOnlyList<byte[]> TrustedKeys { get; init; } = LicenceKeys.Trusted;

        /// <summary>The stable device fingerprint.</summary>
        public string DeviceId { get; init; }

        /// <summary>The display name preselected when generating a new
        /// licence from this device.</summary>
        public string DefaultDeviceName { get; init; } = DeviceIdentity.DefaultName();

        /// <summary>The WeldeRex product's own version, e.g.
        /// "3.2.0". Empty unless set.</summary>
        public string AppVersion { get; init; } = "";

        /// <summary>Whether this is a test build.</summary>
        public bool TestBuild { get; init; }

        /// <summary>Clock seam so tests can control what "now" is — a
        /// licence valid-until date, a grace deadline, or a load
        /// step-back comparison all resolve against whatever this
        /// returns, not the real wall clock.</summary>
        public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
    }
}
