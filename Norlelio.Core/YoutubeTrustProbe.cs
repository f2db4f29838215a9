using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Norlelio.Core;

/// <summary>Checks whether this computer accepts the certificate that <i>YouTube</i> is imitated with, by asking the cage over TLS.</summary>
/// <remarks>
/// A connection that completes the handshake is evidence that this computer trusts the certificate; an untrusted certificate
/// fails the handshake before a single request byte is sent, so asking is side-effect free.
/// </remarks>
public static class YoutubeTrustProbe
{
	private const int TlsPort = 443;
	private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(6);

	/// <summary>Asks the cage at <see cref="YoutubeFilter.ProxyAddress"/> whether this computer trusts the answer it gives.</summary>
	/// <param name="ct">Cancels the wait; the check also stops on its own after <see cref="Timeout"/>.</param>
	public static Task<YoutubeTrustState> ProbeAsync(CancellationToken ct)
		=> ProbeAsync(new System.Net.IPEndPoint(YoutubeFilter.ProxyAddress, TlsPort), YoutubeFilter.WebHost, ct);

	/// <summary>Asks the cage at <paramref name="proxy"/> whether this computer trusts the certificate it gives for <paramref name="host"/>.</summary>
	public static async Task<YoutubeTrustState> ProbeAsync(
		System.Net.IPEndPoint proxy, string host, CancellationToken ct)
	{
		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// The linked token ends the wait on whichever comes first: the caller's cancellation or
		// the six-second limit.
		timeout.CancelAfter(Timeout);

		try
		{
			using TcpClient tcp = new(proxy.AddressFamily);
			await tcp.ConnectAsync(proxy, timeout.Token).ConfigureAwait(false);

			// The SslStream owns the NetworkStream and closes it with itself.
			await using SslStream tls = new(tcp.GetStream(), leaveInnerStreamOpen: false);
			// No validation callback is given, so the system's default chain and host-name checks
			// decide. TargetHost is also sent as the server name.
			await tls.AuthenticateAsClientAsync(
					new SslClientAuthenticationOptions
					{
						TargetHost = host,
					},
					timeout.Token)
				.ConfigureAwait(false);

			// Completing the handshake is the answer: a certificate the store does not hold ends it with an authentication
			// failure.
			return YoutubeTrustState.Trusted;
		}
		catch (AuthenticationException)
		{
			// The cage answered with a certificate this computer does not accept.
			return YoutubeTrustState.NotTrusted;
		}
		catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
		{
			// Nothing answered - the cage is off, or this check timed out.
			ct.ThrowIfCancellationRequested();
			// Only the caller's own cancellation is rethrown above; a refused connection, a reset
			// or the six-second limit all land here.
			return YoutubeTrustState.Unreachable;
		}
	}
}
