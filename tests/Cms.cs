namespace Veldenex.Tests;

/// <summary>Answers as the CMS or the update feed: each request goes to the test's own function.</summary>
sealed class Cms(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
	protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(answer(request));
}
