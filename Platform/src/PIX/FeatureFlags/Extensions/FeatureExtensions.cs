using System;

namespace PIX.FeatureFlags.Extensions;

public static class FeatureExtensions
{
    /// <summary>
    /// A feature is on unless the environment variable FEATURE_&lt;name&gt; says false.
    /// </summary>
    public static bool IsEnabledInEnvironment(this Enum feature)
    {
        return !string.Equals(Environment.GetEnvironmentVariable($"FEATURE_{feature}"), "false", StringComparison.OrdinalIgnoreCase);
    }
}
