// Stand-in for Jotunn (Main, Utils, ConfigurationManagerAttributes): small working replacement; no version check is made.
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod = 2
    }

    /// <summary>
    /// Only one value exists here; Jotunn's enum also has None, Major and Patch.
    /// </summary>
    public enum VersionStrictness
    {
        Minor = 2
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

public sealed class ConfigurationManagerAttributes
{
    public string DispName;
    public int? Order;
    public bool IsAdminOnly;
}
