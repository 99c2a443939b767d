/*
 * Checks that Parse binds lower-case JSON names and rejects a report written for another session.
 */
namespace QuaroMex.Agent.Tests;

public sealed class OpenVpnInterfaceReportTests
{
    /// <summary>
    /// Each test instance gets its own session in the "N" form that Parse requires.
    /// </summary>
    private readonly string session = Guid.NewGuid().ToString("N");

    [Fact]
    public void Parse_acceptsOnlyCurrentSession()
    {
        var json = $$"""{"session":"{{session}}","id":"{11111111-1111-1111-1111-111111111111}","index":42}""";
        var report = OpenVpnInterfaceReport.Parse(json, session);
        Assert.Equal(new OpenVpnInterfaceReport(session, "{11111111-1111-1111-1111-111111111111}", 42), report);
        Assert.Throws<InvalidDataException>(() => OpenVpnInterfaceReport.Parse(json, Guid.NewGuid().ToString("N")));
    }
}
