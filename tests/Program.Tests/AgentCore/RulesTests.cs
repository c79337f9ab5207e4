/*
 * Unit tests that need no server. They check the version gate on a connection and the rule that
 * decides whether a cached project version can be reused.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using Agent.Core;
using Core.Master.Projects;
using MasterApiVersions;
using Xunit;

namespace Program.Tests.AgentCore;

public class RulesTests
{
    /// <summary>
    /// A missing version never passes. 1.4.9 is below 1.5, and an equal version passes.
    /// </summary>
    [Theory]
    [InlineData(null, "1.5", false)]
    [InlineData("1.4.9", "1.5", false)]
    [InlineData("1.5", "1.5", true)]
    [InlineData("1.42.0", "1.5", true)]
    public void VersionChecks_NeedAMasterAtOrAboveTheVersion(string? master, string needed, bool compatible)
    {
        // Nothing ever connects to this address; only MasterVersion is set.
        var connection = new AgentHost("http://127.0.0.1:1/", "key", "Robot").Connection;
        connection.MasterVersion = master is null ? null : Version.Parse(master);

        Assert.Equal(compatible, connection.IsCompatibleWith(Version.Parse(needed)));
        if (compatible)
            connection.VerifyVersion(Version.Parse(needed));
        else
            Assert.Throws<NotSupportedException>(() => connection.VerifyVersion(Version.Parse(needed)));
    }

    [Theory]
    [InlineData("abc", true, true)]
    [InlineData("old", true, false)]
    [InlineData("abc", false, false)]
    [InlineData(null, true, false)]
    public void ProjectCache_IsValidOnlyWithTheSameHashAndTheEntryPoint(string? cachedHash, bool hasEntryPoint, bool valid)
    {
        // The cache is valid only when the hash file holds "abc" and the entry point file exists,
        // as the four cases check.
        var info = new ProjectVersionFileInfo("7", "main.pix", "abc", Directory.CreateTempSubdirectory().FullName);
        var cache = new ProjectVersionFileCacheManager(info, new FileSystem());
        Directory.CreateDirectory(info.CacheFolderPath);
        if (hasEntryPoint)
            File.WriteAllText(info.EntryPointPath, "{}");
        if (cachedHash is not null)
            File.WriteAllText(info.HashFilePath, cachedHash);

        Assert.Equal(valid, cache.CheckValidCache());
        // RemoveCache deletes the folder whether the cache was valid or not.
        cache.RemoveCache();
        Assert.False(Directory.Exists(info.CacheFolderPath));
    }
}
