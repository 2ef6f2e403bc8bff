using System;
using Valnovan;
using Xunit;

[Collection("service")]
public class SmokeTests
{
    private readonly ServiceFixture service;

    public SmokeTests(ServiceFixture service)
    {
        this.service = service;
    }

    [Fact]
    public void ServiceIsAvailable()
    {
        using (var client = new Authentication.Client())
        {
            client.Initialize(this.service.CreateConfiguration());
            Assert.True(client.IsServiceAvailable());
        }
    }
}
