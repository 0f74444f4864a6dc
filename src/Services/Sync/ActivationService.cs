/*
 * Declares the data carried by slide sync: an immutable status record and two mutable message
 * classes whose public setters and implicit parameterless constructors let callers fill them
 * property by property.
 * Also holds the sharing activation: ActivationService keeps a per-user installation id and the
 * activation token in activation.json under the user's local application data folder, redeems an
 * activation code for a token and validates the stored token against the share service; the
 * records it sends and receives follow it.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Timerinator.Models;

namespace Timerinator.Services.Sync
{
    public sealed record ActivationServiceStatus(bool IsAvailable, string Message);

    public sealed class SlideSyncMessage
    {
        public int SlideId { get; set; }

        public int SlideIndex { get; set; }

        /// <summary>
        /// Defaults to empty, so an unset speaker is never null.
        /// </summary>
        public string SpeakerName { get; set; } = "";

        /// <summary>
        /// Unlike SpeakerName, this and DeckIdentity may stay null when unset.
        /// </summary>
        public string? PowerPointFileName { get; set; }

        public string? DeckIdentity { get; set; }
    }

    public sealed class BreakStartRequestMessage
    {
        public int BreakIndex { get; set; }

        public string SpeakerName { get; set; } = "";
    }

    public sealed record ActivationRequest(string InstallationId, string? ActivationToken);

    public sealed record ActivationValidateRequest(string InstallationId, string? ActivationToken);

    /// <summary>
    /// The share service's answer to a validate or redeem; a redeem that succeeds carries the new
    /// token.
    /// </summary>
    public sealed record ActivationResponse(bool IsActivated, string Message, string? ActivationToken = null);

    public sealed class ActivationService
    {
        private const string NotActivatedMessage = "Sharing is not activated on this computer.";
        private readonly string _activationPath;

        public ActivationService()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Timerinator"))
        {
        }

        internal ActivationService(string settingsDirectory)
        {
            _activationPath = Path.Combine(settingsDirectory, "activation.json");
        }

        /// <summary>
        /// The page where a user gets an activation code, on the share service in use.
        /// </summary>
        public string SupportUrl => $"{SharingService.ResolveServiceBaseUrl().TrimEnd('/')}/activation";

        /// <summary>
        /// The installation id is made and stored on first use; the token is null until a code has
        /// been redeemed.
        /// </summary>
        public ActivationRequest GetActivationRequest() => LoadState();

        public void ClearActivationToken() => SaveState(LoadState() with { ActivationToken = null });

        /// <summary>
        /// Without a stored token nothing is sent and the result is not activated; otherwise any
        /// 2xx answer from the share service counts as activated, as it does when sharing starts.
        /// </summary>
        public async Task<ActivationResponse> ValidateStoredActivationAsync()
        {
            var activation = LoadState();
            if (string.IsNullOrWhiteSpace(activation.ActivationToken))
            {
                return new ActivationResponse(false, NotActivatedMessage);
            }

            using var client = new HttpClient();
            var response = await client.PostAsJsonAsync(
                $"{SharingService.ResolveServiceBaseUrl().TrimEnd('/')}/api/activation/validate",
                new ActivationValidateRequest(activation.InstallationId, activation.ActivationToken)).ConfigureAwait(false);
            var result = await ReadResponseAsync(response).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? new ActivationResponse(true, result?.Message ?? "", activation.ActivationToken)
                : new ActivationResponse(false, result?.Message ?? "Sharing activation could not be validated.");
        }

        /// <summary>
        /// Exchanges an activation code for a token tied to this installation and stores the token.
        /// A refusal comes back with the share service's message; a network failure throws.
        /// </summary>
        public async Task<ActivationResponse> RedeemAsync(string activationCode)
        {
            var activation = LoadState();
            using var client = new HttpClient();
            var response = await client.PostAsJsonAsync(
                $"{SharingService.ResolveServiceBaseUrl().TrimEnd('/')}/api/activation/redeem",
                new { activation.InstallationId, ActivationCode = activationCode }).ConfigureAwait(false);
            var result = await ReadResponseAsync(response).ConfigureAwait(false);
            if (response.IsSuccessStatusCode && result is { IsActivated: true } && !string.IsNullOrWhiteSpace(result.ActivationToken))
            {
                SaveState(activation with { ActivationToken = result.ActivationToken });
                return result;
            }

            return new ActivationResponse(false, result?.Message ?? "This activation code could not be redeemed.");
        }

        private static async Task<ActivationResponse?> ReadResponseAsync(HttpResponseMessage response)
        {
            try { return await response.Content.ReadFromJsonAsync<ActivationResponse>().ConfigureAwait(false); }
            catch { return null; }
        }

        /// <summary>
        /// A missing or unreadable file gives a new installation id, which is stored at once.
        /// </summary>
        private ActivationRequest LoadState()
        {
            try
            {
                var stored = JsonSerializer.Deserialize<ActivationRequest>(File.ReadAllText(_activationPath));
                if (stored is not null && !string.IsNullOrWhiteSpace(stored.InstallationId))
                {
                    return stored;
                }
            }
            catch
            {
                // Falls through to a new installation id.
            }

            var created = new ActivationRequest(Guid.NewGuid().ToString("N"), null);
            SaveState(created);
            return created;
        }

        private void SaveState(ActivationRequest state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_activationPath)!);
            File.WriteAllText(_activationPath, JsonSerializer.Serialize(state));
        }
    }
}
