/*
 * Declares the data carried by slide sync: an immutable status record and two mutable message
 * classes whose public setters and implicit parameterless constructors let callers fill them
 * property by property.
 */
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
using WpfApplication = System.Windows.Application;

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
}
