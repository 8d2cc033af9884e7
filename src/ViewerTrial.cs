using System.Diagnostics;
using System.Net.Http.Json;

static partial class ViewerTrial
{
    /// <summary>
    /// Asks the trial server for this machine's state, and to start the trial when remoteAttempt
    /// is set. Anything that keeps an answer from arriving gives the default, Unavailable.
    /// </summary>
    public static async Task<TrialAccess> CheckAsync(bool remoteAttempt, CancellationToken token)
    {
        var machine = ViewerLicense.MachineId;
        if (machine is null) return default;
        try
        {
            using var response = await Client.PostAsJsonAsync(Endpoint, new { machineId = machine, remoteAttempt }, token);
            response.EnsureSuccessStatusCode();
            var reply = await response.Content.ReadFromJsonAsync<Reply>(cancellationToken: token);
            if (reply is null || !Enum.TryParse(reply.State, true, out TrialState state) || !Enum.IsDefined(typeof(TrialState), state))
                return default;
            return new(state, TimeSpan.FromMilliseconds(reply.RemainingMs), Stopwatch.GetTimestamp());
        }
        // The client's own timeout also ends in a cancellation; only the caller's token is passed on.
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return default; }
        catch (Exception error) when (error is HttpRequestException or System.Text.Json.JsonException or NotSupportedException) { return default; }
    }
}
