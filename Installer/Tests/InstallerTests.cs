/*
 * Checks the installer's static helpers by their results and exceptions. Each license test builds
 * a zip in memory from the archive contract and picks each entry's text with a callback. It then
 * expects the archive to be accepted or to raise InvalidDataException.
 */
using System.IO.Compression;

namespace Installer.Tests;

public sealed class InstallerTests
{
    /// <summary>
    /// Writes one entry for each contract path plus any extra paths. A null from content leaves
    /// that path out, which is how a test drops a required entry.
    /// </summary>
    private static MemoryStream Archive(Func<string, string?> content, params string[] extra)
    {
        var stream = new MemoryStream();
        // The archive is disposed before the rewind because disposal writes the zip's directory;
        // leaveOpen keeps the stream usable afterwards.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var path in Program.LicenseArchiveContract().Concat(extra))
            {
                var text = content(path);
                if (text is null) continue;
                using var writer = new StreamWriter(archive.CreateEntry(path).Open());
                writer.Write(text);
            }
        }
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void LicenseArchive_acceptsEveryContractEntry()
    {
        using var archive = Archive(path => "licence text of " + path);
        Program.ValidateThirdPartyLicenseArchive(archive);
    }

    [Fact]
    public void LicenseArchive_refusesMissingEmptyAndEscapingEntries()
    {
        using var missing = Archive(path => path == "NOTICE.txt" ? null : "text");
        using var empty = Archive(path => path == "licenses/GPL-3.0.txt" ? string.Empty : "text");
        using var escaping = Archive(_ => "text", "licenses/../../evil.txt");
        Assert.Throws<InvalidDataException>(() => Program.ValidateThirdPartyLicenseArchive(missing));
        Assert.Throws<InvalidDataException>(() => Program.ValidateThirdPartyLicenseArchive(empty));
        Assert.Throws<InvalidDataException>(() => Program.ValidateThirdPartyLicenseArchive(escaping));
    }

    [Fact]
    public void WaitForUpdatedProcess_needsANumericIdAndPassesAnEndedProcess()
    {
        // A flag with no value after it and a non-numeric value both throw. int.MaxValue is
        // expected to match no running process, so the last call returns.
        Assert.Throws<InvalidOperationException>(() => Program.WaitForUpdatedProcess(["--update", "--wait-pid"]));
        Assert.Throws<InvalidOperationException>(() => Program.WaitForUpdatedProcess(["--wait-pid", "app"]));
        Program.WaitForUpdatedProcess(["--update", "--wait-pid", int.MaxValue.ToString()]);
    }

    [Fact]
    public void Required_throwsOnNonZeroExitCode()
    {
        Program.Required(0, "создать службу");
        // 1060 is only a nonzero code here; the test requires it to appear in the message.
        var error = Assert.Throws<InvalidOperationException>(() => Program.Required(1060, "создать службу"));
        Assert.Contains("1060", error.Message);
    }
}
