// Stand-in for Jotunn's network compatibility declaration: whether peers must run the plugin, and how strictly
// their versions must match.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod,
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
