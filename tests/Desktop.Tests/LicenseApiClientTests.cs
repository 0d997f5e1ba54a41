/*
 * Tests the licence client against the stub portal handler: a refused activation surfaces the
 * server's error text, and validation returns null without calling the portal when the email is
 * blank.
 */
using System.Net;
using NorriLix.Desktop.Cloud;
using Xunit;

namespace NorriLix.Desktop.Tests;

public sealed class LicenseApiClientTests
{
    [Fact]
    public async Task RefusedActivationThrowsTheServersError()
    {
        var handler = new PortalStubHandler(_ => """{"error":"No seats left."}""", HttpStatusCode.Forbidden);
        var client = new LicenseApiClient("http://portal.test/", new HttpClient(handler));

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.ActivateAsync("KEY", "a@b.c", "device-1"));

        Assert.Equal("No seats left.", error.Message);
        var sent = Assert.Single(handler.Requests);
        // The request goes to the activate path and carries the device id in its JSON body.
        Assert.Equal(("/api/license/activate", "device-1"), (sent.Path, sent.Body.GetProperty("deviceId").GetString()));
    }

    [Fact]
    public async Task ValidationYieldsNullWithoutEmailOrLicence()
    {
        var handler = new PortalStubHandler(_ => """{"license":null,"usage":null}""");
        // This base address has no trailing slash, unlike the one above; both still reach the
        // expected `/api/license/...` paths.
        var client = new LicenseApiClient("http://portal.test", new HttpClient(handler));

        // A whitespace-only email short-circuits to null, and no request is sent.
        Assert.Null(await client.ValidateAsync("KEY", " "));
        Assert.Empty(handler.Requests);

        // A reply whose `license` is null also yields null, but only after the validate call is
        // made.
        Assert.Null(await client.ValidateAsync("KEY", "a@b.c"));
        Assert.Equal("/api/license/validate", Assert.Single(handler.Requests).Path);
    }
}
