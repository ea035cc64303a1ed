using QuaviZo.Core;

namespace QuaviZo.Core.Tests;

public class ClientOptionsTests
{
    [Fact]
    public void DevelopmentDefaultsComeFromTheBuild()
    {
        var options = ClientOptions.Parse([]);

        Assert.False(options.LockTest);
        Assert.Equal(new Uri("http://localhost:5080/"), options.ApiUrl);
        Assert.Equal(new Uri("https://localhost:5081/"), options.DisplayUrl);
        Assert.Null(options.UpdateUrl);
        Assert.Equal(2, options.PollSeconds);
        Assert.Equal((3600, 300), (options.UpdateCheckSeconds, options.UpdateIdleSeconds));
        Assert.Equal(Path.GetFullPath(BuildConfiguration.Current.DataDirectory), options.DataDirectory);
    }

    [Theory]
    [InlineData("--poll-seconds")]
    [InlineData("--data-dir", "--lock-test")]
    public void AMissingValueThrows(params string[] args) =>
        Assert.Throws<ArgumentException>(() => ClientOptions.Parse(args));

    [Theory]
    [InlineData("--poll-seconds", "0")]
    [InlineData("--poll-seconds", "61")]
    [InlineData("--update-check-seconds", "0")]
    [InlineData("--update-idle-seconds", "-1")]
    [InlineData("--api", "http://example.com/")]
    [InlineData("--display-url", "ftp://localhost/")]
    [InlineData("--update-url", "https://user:secret@example.com/")]
    public void OutOfRangeValuesAndUnsafeEndpointsAreRefused(string key, string value) =>
        Assert.Throws<ArgumentException>(() => ClientOptions.Parse([key, value]));

    [Fact]
    public void DevelopmentAcceptsTheScheduleBoundsAndLoopbackHttp()
    {
        var options = ClientOptions.Parse(["--poll-seconds", "60", "--update-check-seconds", "1", "--update-idle-seconds", "0", "--api", "http://localhost:9/"]);

        Assert.Equal((60, 1, 0), (options.PollSeconds, options.UpdateCheckSeconds, options.UpdateIdleSeconds));
    }

    [Fact]
    public void ToArgumentsParsesBackToEqualOptions()
    {
        var options = ClientOptions.Parse(["--lock-test", "--data-dir", Path.GetTempPath(), "--poll-seconds", "7", "--update-url", "https://updates.example.com/"]);

        Assert.Equal(options, ClientOptions.Parse(options.ToArguments().ToArray()));
    }
}

public class BuildConfigurationTests
{
    private static readonly Uri Secure = new("https://example.com/");

    [Fact]
    public void ValidConfigurationsPass()
    {
        new BuildConfiguration("development", new Uri("http://localhost:5080/"), Secure, null, "").Validate();
        new BuildConfiguration("production", Secure, Secure, Secure, null).Validate();
    }

    public static TheoryData<BuildConfiguration> Invalid => new()
    {
        new BuildConfiguration("Development", Secure, Secure, null, null),
        new BuildConfiguration("production", Secure, Secure, null, null),
        new BuildConfiguration("production", new Uri("http://localhost/"), Secure, Secure, null),
        new BuildConfiguration("development", new Uri("http://example.com/"), Secure, null, null),
        new BuildConfiguration("development", Secure, new Uri("https://user@example.com/"), null, null),
    };

    [Theory]
    [MemberData(nameof(Invalid))]
    public void InvalidConfigurationsAreRefused(BuildConfiguration configuration) =>
        Assert.Throws<InvalidDataException>(configuration.Validate);
}
