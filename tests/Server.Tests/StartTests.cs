/*
 * Start-up tests that boot the program through TestServer on a fresh data folder and check what
 * start leaves behind: the database file, a 404 for unknown paths, and data-protection keys that
 * are stored encrypted and found again after a restart. Other tests cover how the key repository
 * handles locked, undecryptable and badly named files, and when Application Insights sampling is
 * wired in. They also check how the sampling processor marks items, and that the NDJSON writer
 * writes one line and flushes once per item.
 */
using System.Net;
using System.Xml;
using System.Xml.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Ui;
using Xunit;

namespace Server.Tests;

public class StartTests
{
    [Fact]
    public async Task Start_CreatesTheDatabaseAndAnswersAnUnknownPathWith404()
    {
        await using var server = await TestServer.StartAsync();

        // Start alone, with no request sent, must have created server.db in the data folder.
        Assert.True(File.Exists(Path.Combine(server.DataDir, "server.db")));
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync("no/such/path")).StatusCode);
    }

    [Fact]
    public async Task DataProtectionKey_IsStoredEncrypted_AndReadBackAfterRestart()
    {
        // This is not await using, because RestartAsync disposes this server itself and the
        // variable is then reassigned.
        var server = await TestServer.StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await server.SignInAsync()).StatusCode);

        var file = Assert.Single(Directory.GetFiles(Path.Combine(server.DataDir, "DataProtectionKeys"), "*.data-protection.xml"));
        // The key file must not parse as XML, which shows it is stored encrypted; the repository
        // read on the next line decrypts it.
        Assert.ThrowsAny<XmlException>(() => XElement.Parse(File.ReadAllText(file)));
        var keyId = Assert.Single(server.Resolve<FileXmlRepository>().GetAllElements()).Attribute("id")!.Value;

        // Same data folder, new container: the same key id and the unchanged file show that the
        // key was read back, not created again.
        server = await server.RestartAsync();
        await using (server)
        {
            Assert.Equal(keyId, Assert.Single(server.Resolve<FileXmlRepository>().GetAllElements()).Attribute("id")!.Value);
            Assert.True(File.Exists(file));
        }
    }

    [Fact]
    public async Task FileXmlRepository_DeletesAFileThatDoesNotDecrypt_KeepsALockedOne_AndRefusesAnUnsafeName()
    {
        await using var server = await TestServer.StartAsync(web: false);
        var repository = server.Resolve<FileXmlRepository>();
        repository.StoreElement(new XElement("key", new XAttribute("id", "1")), "key-1.a");
        // FileShare.None blocks other opens while this handle lives. The read inside returns
        // nothing, yet the locked file survives, as the read after release shows.
        using (File.Open(Path.Combine(server.DataDir, "DataProtectionKeys", "key-1.a.data-protection.xml"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Empty(repository.GetAllElements());
        var bad = Path.Combine(server.DataDir, "DataProtectionKeys", "bad.data-protection.xml");
        // Written as plain XML, bypassing StoreElement, so it cannot be decrypted and the next
        // read deletes it.
        File.WriteAllText(bad, "<key id=\"2\" />");

        Assert.Equal("1", Assert.Single(repository.GetAllElements()).Attribute("id")!.Value);
        Assert.False(File.Exists(bad));
        // A friendly name that climbs out of the key folder with .. makes StoreElement throw.
        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), "../x"));
    }

    [Fact]
    public async Task Sampling_IsSetUpOnlyForAPercentageFrom0To100()
    {
        await using (var server = await TestServer.StartAsync(true, null, "--AppInsightsSampling:Percentage", "50", "--AppInsightsSampling:ExcludedMinSeverityLevel", "Warning"))
        {
            var processors = server.App!.Services.GetRequiredService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessors;
            Assert.Contains(processors, p => p is ExtendedSamplingTelemetryProcessor);
        }

        // 150 is outside 0 to 100, so the processor must be missing from the chain.
        await using (var server = await TestServer.StartAsync(true, null, "--AppInsightsSampling:Percentage", "150", "--AppInsightsSampling:ExcludedMinSeverityLevel", "Warning"))
        {
            var processors = server.App!.Services.GetRequiredService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessors;
            Assert.DoesNotContain(processors, p => p is ExtendedSamplingTelemetryProcessor);
        }
    }

    [Fact]
    public void SamplingProcessor_MarksMatchingSeverityOrCategory_AndAlwaysPassesTheItemOn()
    {
        var passed = new List<ITelemetry>();
        var processor = new ExtendedSamplingTelemetryProcessor(new Next(passed), ["Oblatix"], SeverityLevel.Warning);
        var error = new TraceTelemetry("e", SeverityLevel.Error);
        var category = new TraceTelemetry("c", SeverityLevel.Verbose);
        // The category is lower case, the prefix is mixed case, and the trace is Verbose, so only
        // a case-insensitive category match can mark it.
        category.Properties["CategoryName"] = "oblatix.manictime.server.api";
        var other = new TraceTelemetry("o", SeverityLevel.Information);
        other.Properties["CategoryName"] = "Microsoft.AspNetCore";
        var untraced = new RequestTelemetry();

        foreach (var item in new ITelemetry[] { error, category, other, untraced })
            processor.Process(item);

        // Marking sets SamplingPercentage to 100. It filters nothing, as all four items reach
        // Next.
        Assert.Equal(100, ((ISupportSampling)error).SamplingPercentage);
        Assert.Equal(100, ((ISupportSampling)category).SamplingPercentage);
        Assert.Null(((ISupportSampling)other).SamplingPercentage);
        Assert.Null(((ISupportSampling)untraced).SamplingPercentage);
        Assert.Equal(4, passed.Count);
    }

    [Fact]
    public async Task NdJsonWriter_WritesOneLineAnItem_AndFlushesEach()
    {
        var stream = new FlushCountingStream();

        await Items().WriteToNdJsonStreamAsync(stream);

        Assert.Equal("{\"id\":1,\"name\":\"a\"}\n{\"id\":2,\"name\":\"b\"}\n", System.Text.Encoding.UTF8.GetString(stream.ToArray()));
        // Two items give two flushes, one after each line.
        Assert.Equal(2, stream.Flushes);

        static async IAsyncEnumerable<object> Items()
        {
            yield return new { Id = 1, Name = "a" };
            // Task.Yield makes the sequence suspend between items.
            await Task.Yield();
            yield return new { Id = 2, Name = "b" };
        }
    }

    private class Next(List<ITelemetry> passed) : ITelemetryProcessor
    {
        public void Process(ITelemetry item) => passed.Add(item);
    }

    private class FlushCountingStream : MemoryStream
    {
        public int Flushes { get; private set; }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            Flushes++;
            return base.FlushAsync(cancellationToken);
        }
    }
}
