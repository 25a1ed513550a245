/*
 * Checks the static provider rules in ProviderPresets and ModelFallbacks with plain inputs and no
 * I/O. A custom endpoint is matched to a known provider by its host, and a known host with a wrong
 * path gets a suggested base URL. The temperature decision depends on URL, preset and model
 * together, and withheld fallback steps are reported per fallback mode. The tests share no state
 * and can run in any order.
 */
using SpeakLord.Models;

namespace SpeakLord.Tests;

public class ProviderRulesTests
{
    [Fact]
    public void A_custom_endpoint_counts_as_the_provider_of_its_host()
    {
        var gemini = new LlmConfig { ProviderPreset = "custom", BaseUrl = "https://generativelanguage.googleapis.com/v1beta/openai" };
        // A host that matches no known provider stays "custom", and DescribeProvider then gives
        // the host name itself.
        var own = new LlmConfig { ProviderPreset = "custom", BaseUrl = "http://server.lan:11434/v1" };

        Assert.Equal("gemini", ProviderPresets.EffectiveProviderId(gemini));
        Assert.Equal("custom", ProviderPresets.EffectiveProviderId(own));
        Assert.Equal("server.lan", ProviderPresets.DescribeProvider(own));
        // An unknown preset id resolves to the custom preset instead of failing.
        Assert.Equal("custom", ProviderPresets.Get("unbekannt").Id);
    }

    [Fact]
    public void A_known_host_with_a_wrong_path_gets_its_right_base_url()
    {
        Assert.Equal("https://api.openai.com/v1", ProviderPresets.SuggestBaseUrl("https://api.openai.com"));
        // Null means no suggestion: either the URL already has the right path (a trailing slash is
        // accepted) or the host is not a known one.
        Assert.Null(ProviderPresets.SuggestBaseUrl("https://api.openai.com/v1/"));
        Assert.Null(ProviderPresets.SuggestBaseUrl("http://127.0.0.1:8080"));
    }

    [Theory]
    [InlineData("https://api.anthropic.com/v1", "anthropic", "claude-haiku-5-5", TemperatureSupport.Unsupported)]
    [InlineData("https://api.openai.com/v1", "openai", "o4-mini", TemperatureSupport.Unsupported)]
    [InlineData("https://api.openai.com/v1", "openai", "gpt-4o-mini", TemperatureSupport.Supported)]
    [InlineData("http://127.0.0.1:47810/v1", "local", "qwen.gguf", TemperatureSupport.Supported)]
    [InlineData("https://example.org/v1", "custom", "irgendwas", TemperatureSupport.Risky)]
    public void Temperature_is_sent_only_where_the_model_takes_it(string url, string preset, string model, TemperatureSupport expected)
    {
        var info = ProviderPresets.GetTemperatureInfo(url, preset, model);
        Assert.Equal(expected, info.Support);
        // CanSend is true for Risky as well as Supported; only Unsupported keeps the temperature
        // out of the request.
        Assert.Equal(expected != TemperatureSupport.Unsupported, info.CanSend);
    }

    [Fact]
    public void Pricier_fallbacks_are_reported_as_withheld_only_in_the_modes_that_withhold_by_price()
    {
        // gemini-2.5-flash-lite is the cheapest model, so every fallback of it is pricier.
        var cheap = new SttConfig { ProviderPreset = "gemini", ModelName = "gemini-2.5-flash-lite" };

        Assert.True(ModelFallbacks.HasWithheldSteps(cheap, ModelUse.Transcription, FallbackMode.NoExtraCost));
        Assert.True(ModelFallbacks.HasWithheldSteps(cheap, ModelUse.Transcription, FallbackMode.SlightlyPricier));
        Assert.False(ModelFallbacks.HasWithheldSteps(cheap, ModelUse.Transcription, FallbackMode.AnyPrice));
        Assert.False(ModelFallbacks.HasWithheldSteps(cheap, ModelUse.Transcription, FallbackMode.Off));
    }
}
