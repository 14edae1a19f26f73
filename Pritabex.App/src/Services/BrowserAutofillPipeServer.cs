/*
 * Runs a named-pipe server that answers one framed request per browser-bridge connection, using
 * the autofill, login-capture and launch-intent services. Start stores the account session and
 * launches ListenAsync on a fresh cancellation token. Stop clears the session, cancels the loop,
 * disposes the current pipe and empties the capture and launch-intent services. For each
 * connection the loop reads a 4-byte big-endian length and payload, then unwraps and verifies the
 * frame. It routes the request through a type switch and HandleVaultRequestAsync and writes back a
 * wrapped response framed the same way. Start and Stop on the caller's side and ListenAsync on its
 * side swap the shared fields under _stateLock.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using Pritabex.Application.Accounts;
using Pritabex.Application.Browser;
using Pritabex.BrowserBridge;

namespace Pritabex.App.Services;

public sealed class BrowserAutofillPipeServer : IDisposable
{
    private readonly BrowserAutofillService _autofillService;
    private readonly BrowserLoginCaptureService _captureService;
    private readonly BrowserLaunchIntentService _launchIntentService;
    /// <summary>
    /// Guards the fields below, which Start and Stop write on the caller's thread while ListenAsync
    /// reads and writes them after its awaits.
    /// </summary>
    private readonly object _stateLock = new();
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Null while stopped; IsVaultUnlocked treats a null or disposed session as locked.
    /// </summary>
    private LocalAccountSession? _session;
    /// <summary>
    /// Tracked so Stop can dispose the instance the loop is currently waiting on or serving.
    /// </summary>
    private NamedPipeServerStream? _activePipe;
    private Task? _listenerTask;

    public BrowserAutofillPipeServer(
        BrowserAutofillService autofillService,
        BrowserLoginCaptureService captureService,
        BrowserLaunchIntentService launchIntentService)
    {
        _autofillService = autofillService;
        _captureService = captureService;
        _launchIntentService = launchIntentService;
    }
    /// <summary>
    /// Raised after record_login_use succeeds, from the listener loop rather than the thread that
    /// called Start.
    /// </summary>
    public event EventHandler? LoginUsageRecorded;
    /// <summary>
    /// Raised when a capture or login request arrives while the vault is locked.
    /// </summary>
    public event EventHandler? BrowserActivityObserved;
    /// <summary>
    /// Raised only after confirm_login saves a pending login.
    /// </summary>
    public event EventHandler? VaultChanged;

    public void Start(LocalAccountSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Stopping first cancels any running loop and releases its pipe, so a second Start
        // restarts instead of running two listeners.
        Stop();
        lock (_stateLock)
        {
            _session = session;
            _cancellation = new CancellationTokenSource();
            _listenerTask = ListenAsync(_cancellation.Token);
        }
    }

    public void Stop()
    {
        CancellationTokenSource? cancellation;
        NamedPipeServerStream? pipe;
        // Fields are detached under the lock, but cancelling and disposing happen outside it so
        // the loop can take the lock meanwhile.
        lock (_stateLock)
        {
            _session = null;
            cancellation = _cancellation;
            pipe = _activePipe;
            _cancellation = null;
            _activePipe = null;
            _listenerTask = null;
        }

        // Cancelling before disposing the pipe lets the loop see the stop through its token; the
        // source is disposed last.
        cancellation?.Cancel();
        pipe?.Dispose();
        cancellation?.Dispose();
        // Pending captures and launch intents do not outlive the session.
        _captureService.Clear();
        _launchIntentService.Clear();
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        // Carries an instance created early into the next iteration; disposed on exit if no client
        // used it.
        NamedPipeServerStream? next = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = next ?? await BrowserBridgeSecurity.CreateServerAsync(cancellationToken).ConfigureAwait(false);
                // Cleared so a later failure cannot hand the same, already used instance to
                // another iteration.
                next = null;
                lock (_stateLock)
                {
                    _activePipe = pipe;
                }

                await BrowserBridgeSecurity.WaitForTrustedClientAsync(pipe, cancellationToken).ConfigureAwait(false);
                // The next instance listens before this one closes: on Unix all instances share one
                // socket that closes with the last, and a client connecting meanwhile would be dropped.
                next = await BrowserBridgeSecurity.CreateServerAsync(cancellationToken).ConfigureAwait(false);
                BrowserBridgeFrame frame;
                try
                {
                    // Example: header bytes 00 00 01 00 give a length of 256; zero, negative or
                    // over-limit lengths are rejected before the payload is read.
                    var header = await pipe.ReadExactAsync(4, cancellationToken).ConfigureAwait(false);
                    var length = BinaryPrimitives.ReadInt32BigEndian(header);
                    if (length <= 0 || length > BrowserBridgeProtocol.MaxMessageBytes)
                    {
                        throw new InvalidDataException("Browser bridge message length is invalid.");
                    }

                    var payload = await pipe.ReadExactAsync(length, cancellationToken).ConfigureAwait(false);
                    frame = BrowserBridgeSecurity.UnwrapFrame(payload);
                    BrowserBridgeSecurity.VerifyRequestSignature(frame);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the outer handler ends the loop instead of treating cancellation
                    // as a bad frame.
                    throw;
                }
                catch
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    lock (_stateLock)
                    {
                        // A listener left over from before a restart must not clear the new one's pipe.
                        if (_activePipe == pipe) _activePipe = null;
                    }

                    continue;
                }

                try
                {
                    BrowserBridgeResponse response;
                    try
                    {
                        var request = frame.Request;
                        // Normalised so " Status " matches "status"; HandleVaultRequestAsync
                        // normalises again because it receives the raw request.
                        var type = request.Type.Trim().ToLowerInvariant();
                        // Handshake and status are answered whether or not the vault is unlocked,
                        // and report the lock state and the capability list.
                        response = type switch
                        {
                            "handshake" or "status" =>
                                Success(request, new BrowserBridgeStatus(true, IsVaultUnlocked(), _session!.Profile.DisplayName, "Pritabex", "Pritabex Browser Integration", "0.2.0", BrowserCapabilities)),
                            _ => await HandleVaultRequestAsync(request, cancellationToken).ConfigureAwait(false)
                        };
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        response = BrowserBridgeResponse.Failure(frame.Request.Id, "request_failed", exception.Message, frame.Request.Type);
                    }

                    var serializedResponse = BrowserBridgeFrame.ForResponse(response);
                    // Wrapped against the request it answers; the length prefix counts the wrapped
                    // bytes, not the serialized response.
                    var responseBytes = BrowserBridgeSecurity.WrapFrame(serializedResponse, frame.Request);
                    var responseHeader = new byte[4];
                    BinaryPrimitives.WriteInt32BigEndian(responseHeader, responseBytes.Length);
                    await pipe.WriteAsync(responseHeader, cancellationToken).ConfigureAwait(false);
                    await pipe.WriteAsync(responseBytes, cancellationToken).ConfigureAwait(false);
                    await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
                    // Failed requests hold the connection for 200 ms, and because the loop serves
                    // one client at a time, this also delays the next connection.
                    if (!response.Ok)
                    {
                        await Task.Delay(200, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                }

                await pipe.DisposeAsync().ConfigureAwait(false);
                lock (_stateLock)
                {
                    if (_activePipe == pipe) _activePipe = null;
                }
            }
            catch (OperationCanceledException)
            {
                // Leaves the loop so the unused instance in next is disposed.
                break;
            }
            catch
            {
                // A client refused by the checks would otherwise leave its instance holding the pipe.
                pipe?.Dispose();
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
        }

        next?.Dispose();
    }

    private async ValueTask<BrowserBridgeResponse> HandleVaultRequestAsync(
        BrowserBridgeRequest request,
        CancellationToken cancellationToken)
    {
        // consume_launch, pending_login and dismiss_login are answered before any lock check.
        var type = request.Type.Trim().ToLowerInvariant();

        if (type == "consume_launch")
        {
            var launchResult = _launchIntentService.Consume(request.Host, request.Username);
            return new BrowserBridgeResponse
            {
                Id = request.Id,
                Ok = true,
                Type = request.Type,
                Data = launchResult.Login is null
                    ? null
                    : new BrowserLaunchLogin(launchResult.Login.Id, launchResult.Login.Url, launchResult.Login.Host, launchResult.Login.Username, launchResult.Login.ShouldSubmit)
            };
        }

        if (type == "pending_login")
        {
            var pending = _captureService.GetPending(request.PageUrl!);
            return new BrowserBridgeResponse
            {
                Id = request.Id,
                Ok = true,
                Type = request.Type,
                Data = pending is null ? null : ToBridgePending(pending)
            };
        }

        if (type == "dismiss_login")
        {
            return new BrowserBridgeResponse
            {
                Id = request.Id,
                Ok = true,
                Type = request.Type,
                Data = _captureService.Dismiss(request.PageUrl!, Guid.Parse(request.PendingId ?? string.Empty))
            };
        }

        if (type == "confirm_login")
        {
            var confirmResult = await _captureService.ConfirmAsync(_session!, request.PageUrl!, Guid.Parse(request.PendingId ?? string.Empty), cancellationToken).ConfigureAwait(false);
            // Only "created" and "updated" count as saved and raise VaultChanged.
            if (confirmResult.Outcome == "unchanged")
            {
                return BrowserBridgeResponse.Failure(request.Id, "login_capture_failed", "This pending login could not be saved.");
            }

            VaultChanged?.Invoke(this, EventArgs.Empty);
            return new BrowserBridgeResponse { Id = request.Id, Ok = true, Type = request.Type };
        }

        if (type == "capture_login")
        {
            // Checked first because the session is cleared by Stop.
            if (_session is null)
            {
                return BrowserBridgeResponse.Failure(request.Id, "browser_integration_unavailable", "Pritabex is finishing local browser setup. Try again in a moment.");
            }

            if (!IsVaultUnlocked())
            {
                BrowserActivityObserved?.Invoke(this, EventArgs.Empty);
                return BrowserBridgeResponse.Failure(request.Id, "vault_locked", "Pritabex is locked. Unlock to save this browser login.");
            }

            // Whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
            {
                return BrowserBridgeResponse.Failure(request.Id, "invalid_login", "Enter both username and password before saving.");
            }

            // A capture only offers the login as pending; confirm_login saves it and raises
            // VaultChanged.
            await _captureService.CaptureAsync(_session, request.PageUrl!, request.Username, request.Password, cancellationToken).ConfigureAwait(false);
            return new BrowserBridgeResponse { Id = request.Id, Ok = true, Type = request.Type };
        }

        // Only these three remain after the earlier branches; each needs an unlocked vault.
        if (type is not ("list_logins" or "get_login" or "record_login_use"))
        {
            return BrowserBridgeResponse.Failure(request.Id, "unsupported_request", "Unsupported browser request type.", request.Type);
        }

        if (!IsVaultUnlocked())
        {
            BrowserActivityObserved?.Invoke(this, EventArgs.Empty);
            return BrowserBridgeResponse.Failure(request.Id, "vault_locked", "Pritabex is locked. Unlock to use this browser login.");
        }

        if (type == "list_logins")
        {
            var candidates = await _autofillService.ListCandidatesAsync(_session!, request.PageUrl, cancellationToken).ConfigureAwait(false);
            return new BrowserBridgeResponse
            {
                Id = request.Id,
                Ok = true,
                Type = request.Type,
                Data = candidates.Select(candidate =>
                    new Pritabex.BrowserBridge.BrowserLoginCandidate(candidate.ItemId.ToString("N"), candidate.Title, candidate.Username)).ToArray()
            };
        }

        if (type == "record_login_use")
        {
            // TryParseExact with "N" rejects the hyphenated form, so only ids in the list_logins
            // format pass.
            if (!Guid.TryParseExact(request.ItemId, "N", out var parsedItemId))
            {
                return BrowserBridgeResponse.Failure(request.Id, "invalid_login_id", "The login id is not valid.");
            }

            await _autofillService.RecordLoginUsageAsync(_session!, parsedItemId, cancellationToken).ConfigureAwait(false);
            LoginUsageRecorded?.Invoke(this, EventArgs.Empty);
            return new BrowserBridgeResponse { Id = request.Id, Ok = true, Type = request.Type };
        }

        // Only get_login reaches here.
        if (!Guid.TryParseExact(request.ItemId, "N", out var itemId))
        {
            return BrowserBridgeResponse.Failure(request.Id, "invalid_login_id", "The login id is not valid.");
        }

        // The page URL is passed along with the id; a null result means no match and becomes
        // login_not_found.
        var credential = await _autofillService.GetLoginAsync(_session!, itemId, request.PageUrl, cancellationToken).ConfigureAwait(false);
        if (credential is null)
        {
            return BrowserBridgeResponse.Failure(request.Id, "login_not_found", "Pritabex could not find that login for this site.");
        }

        return new BrowserBridgeResponse
        {
            Id = request.Id,
            Ok = true,
            Type = request.Type,
            Data = new BrowserVaultLogin(
                credential.ItemId.ToString("N"),
                credential.Title,
                credential.Username,
                credential.Password,
                credential.Url)
        };
    }

    private bool IsVaultUnlocked()
    {
        // A null session yields null, which is not equal to false, so a stopped server reports
        // locked.
        return _session?.IsDisposed == false;
    }

    /// <summary>
    /// Builds a new array on each read; sent in the status reply.
    /// </summary>
    private static string[] BrowserCapabilities => [
        "handshake",
        "status",
        "list_logins",
        "get_login",
        "record_login_use",
        "consume_launch",
        "capture_login",
        "pending_login",
        "confirm_login",
        "dismiss_login"
    ];

    private static BrowserBridgeResponse Success(BrowserBridgeRequest request, BrowserBridgeStatus data)
    {
        return new BrowserBridgeResponse
        {
            Id = request.Id,
            Ok = true,
            Type = request.Type,
            Data = data
        };
    }

    private static BrowserPendingLogin ToBridgePending(PendingBrowserLoginSummary pending)
    {
        // Guid.Parse in dismiss_login and confirm_login accepts this hyphen-free form.
        return new BrowserPendingLogin(pending.PendingId.ToString("N"), pending.Host, pending.Username, pending.Action, pending.ExpiresAt);
    }
}
