/*
 * Stand-in for the share service's SignalR hub ({base}/presentationHub). Every method that needs
 * an activation (StartSession, PrepareRemoteStartSession, DisableRemoteStartSession) is refused,
 * as activation never passes here; so no session exists, and each method that works on one
 * (a host's updates and signals, a participant's join, navigation and signals) finds none.
 * Arguments the stand-in never reads are taken as raw JSON.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace ShareService;

public sealed class PresentationHub : Hub
{
    // Host: need an activation.
    public void StartSession(string? presentationJson, JsonElement activation) =>
        throw new HubException(ShareServiceApp.NotActivatedMessage);

    public void PrepareRemoteStartSession(string? presentationJson, JsonElement activation, string? mainPresenterSpeakerId) =>
        throw new HubException(ShareServiceApp.NotActivatedMessage);

    public void DisableRemoteStartSession(string sessionCode, JsonElement activation) =>
        throw new HubException(ShareServiceApp.NotActivatedMessage);

    // Host, within its session.
    public void UpdateStatus(JsonElement status) => throw NoHostedSession();

    public void UpdatePresentation(string? presentationJson) => throw NoHostedSession();

    public void SendHostSignal(JsonElement signal) => throw NoHostedSession();

    // Host or participant: withdraws the session's active signal.
    public void DismissSignal(string sessionCode) =>
        throw new HubException(ShareServiceApp.NoSessionMessage(sessionCode));

    // Participant.
    public void JoinSession(string code) =>
        throw new HubException(ShareServiceApp.NoSessionMessage(code));

    public void SendSlideNavigation(JsonElement navigation) => throw NoJoinedSession();

    public void SendClientSignal(JsonElement signal) => throw NoJoinedSession();

    private static HubException NoHostedSession() => new("This connection hosts no session.");

    private static HubException NoJoinedSession() => new("This connection has joined no session.");
}
