namespace Sender.Desktop;

/// <summary>
/// What the screen logic should do next for a relay: nothing, start it, restart it, or rearm it.
/// </summary>
public enum ScreenAction { None, StartRelay, RestartRelay, Rearm }

// What the receiver is doing in cast-session terms. Distinct from reachability: ws=connected means
// only that the WebSocket is up. Absent msg.cast = unknown, treated as Setup (setup is the default;
// the receiver omits the field only there — first connect / after setup mode is exited).
public enum ReceiverCastState { Unknown, Setup, Idle, Connecting, Streaming }

// Why a Start() didn't just proceed — distinguished so the sender can surface the right UX ("needs a
// PIN" vs "busy, try later" vs a genuine error) instead of one generic failure.
public enum StartOutcome { Started, PinRequired, Busy, Error }

// Why a resolve failed — callers NEED this distinction so they don't attach/demote/navigate on something
// that isn't the receiver. A rejection means the thing at the URL has receiver endpoints but explicitly
// said "not us" (HTTP 2xx + a definitive body with wrong shape / student id / version). Everything else —
// DNS failure, SSL/cert error, connection or read timeout, HTTP 4xx/5xx, an empty or 2xx+unparseable 200 —
// is Unreachable. A hotspot-past-bridges read timeout or a cert error on a real receiver must NOT demote
// and must NOT look like "receiver not found".
public enum ResolveKind { Resolved, Rejected, Unreachable }

// Why a screen left casting — the one thing the chip label can't say: WHOSE failure actually.
// ConnectionLost = the URL stopped serving, which RemoteScreen can only ever report as the sender's
// own flight dying too. CaptureStopped = capture itself stopped while the connection still served —
// that is on THIS end (capture died and its restarts expired), not the receiver's.
public enum CastEndReason { ConnectionLost, CaptureStopped }

// Whether progress on a screen right now means the connection is alive. Exactly two: Streaming, and
// Rearming — a relay replacement has answered once already, so it not answering yet is the normal
// patience window (its give-up is "did not respond", fed through the controlling attempt), not a
// signal the connection is dead. Starting/NotResponding/Failed are progress, but not proof of LIFE.
public enum ScreenCastState { Starting, Streaming, Rearming, NotResponding, Failed }

// Why a screen's cast could not be established — named instead of reconstructed from message text.
public enum ScreenFailure { None, PinRequired, Busy, Unreachable }

// How the sender got onto the hotspot — decides what release does with it.
// Joined = it was already there (pre-existing profile), so release must never yank it.
// Adopted = auto-switched but the SSID was already saved, so it switched to a profile that
// already existed — release rejoins the user's own home Wi-Fi, not whatever this build
// happened to be on before (which may itself have been a guest hotspot — no internet).
// Learned = no prior profile; nothing to rejoin, so release asks/disconnects instead.
public enum HotspotLeaveAction { Stay, Rejoin, Disconnect }

// Confirm-loop verdict for the screen this sender is actually casting: Pending (still waiting),
// Connected (own), Failed (someone else owns it — stop re-launching, show it), AskDevice (studentId
// missing — the selected room monitor couldn't be identified, so the user must point it out).
public enum ConfirmVerdict { Pending, Connected, Failed, AskDevice, Blocked, Unconfirmed, DidNotFinish }

// Where this sender's own device is, question by question — not "setup or not", which is what
// every caller actually needs to decide on:
//   NotAsked  — never asked, or the answer no longer applies
//   InSetup   — it was at WiFi setup when the receiver answered: Join WiFi is a real, definite choice
//   LeftSetup — it answered the ownership question, so it's past the join instruction: Join WiFi is
//                "didn't work" or a no-op, never the first-time instruction again — but ONLY until the
//                sender's own network changes, which is exactly what re-arms the check
//   NoAnswer  — the receiver had no idea either, so Join WiFi stays the only offered action
// Memory is keyed on the network it was learned on, and resets the moment the sender is on a
// different network than that — the answer is about where THIS device is, so a new network is
// a new question, never the old answer carried forward.
public enum DeviceWhereabouts { NotAsked, InSetup, LeftSetup, NoAnswer }

// Setup-mode WiFi-join failures relayed from the receiver. The string VALUES ride the websocket
// (wifi_result.reason) and the receiver sends exactly these — never translate them on the way out,
// or mixed-version links silently degrade. The receiver maps whatever interpolated OS error
// text it caught onto one of these before relaying, so nothing free-form ever crosses the wire.
public static class SetupErrors
{
    /// <summary>
    /// These strings are wire values compared against what the receiver sends; renaming one breaks
    /// matching with receivers that still send the old text.
    /// </summary>
    public const string WifiFailed = "wifi_failed";           // nmcli refused, for any reason
    /// <summary>
    /// Raised before any join attempt, so no network change has happened on the receiver.
    /// </summary>
    public const string InvalidCode = "invalid_code";         // code wasn't 6 digits — caught before nmcli
    /// <summary>
    /// The join itself succeeded; only the follow-up reachability failed.
    /// </summary>
    public const string PortalUnreachable = "portal_unreachable"; // joined, but portal/router not reachable
}
