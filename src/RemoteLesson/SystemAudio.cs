using System.Threading.Channels;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RemoteLesson;

/// <summary>
/// The sharer's device sound (WASAPI loopback) and its playback on the viewer, as 10 ms packets
/// of 48 kHz 16-bit stereo PCM.
/// </summary>
internal static class SystemAudio {
    private const int PacketBytes = Wire.AudioBytes;
    private static readonly WaveFormat Format = new(48000, 16, 2);

    /// <summary>Half a second of packets; when full, the oldest is dropped.</summary>
    public static Channel<byte[]> CreateQueue() => Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(50) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

    /// <summary>
    /// Captures what the default output device plays. Sets started once recording runs, or to false
    /// where it cannot start; completes the writer when the device stops; ends after the device is
    /// released once token is cancelled.
    /// </summary>
    public static async Task Capture(ChannelWriter<byte[]> writer, TaskCompletionSource<bool> started, CancellationToken token) {
        var stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        WasapiLoopbackCapture capture;
        try {
            capture = new WasapiLoopbackCapture();
        } catch (Exception) {
            started.TrySetResult(false);
            writer.TryComplete();
            return;
        }
        using (capture) {
            var source = new BufferedWaveProvider(capture.WaveFormat) { ReadFully = false, DiscardOnBufferOverflow = true };
            var pcm = new SampleToWaveProvider16(ToStereo48k(source.ToSampleProvider()));
            var packet = new byte[PacketBytes];
            var filled = 0;
            capture.DataAvailable += (_, e) => {
                source.AddSamples(e.Buffer, 0, e.BytesRecorded);
                int read;
                while ((read = pcm.Read(packet, filled, PacketBytes - filled)) > 0) {
                    filled += read;
                    if (filled < PacketBytes) continue;
                    writer.TryWrite(packet);
                    packet = new byte[PacketBytes];
                    filled = 0;
                }
            };
            capture.RecordingStopped += (_, _) => {
                writer.TryComplete();
                stopped.TrySetResult(true);
            };
            try {
                capture.StartRecording();
            } catch (Exception) {
                started.TrySetResult(false);
                writer.TryComplete();
                return;
            }
            started.TrySetResult(true);
            try { await Task.Delay(Timeout.Infinite, token); }
            catch (OperationCanceledException) { }
            capture.StopRecording();
            await stopped.Task;
        }
    }

    /// <summary>
    /// Plays the packets on the default output device. Calls ended where playback cannot start or
    /// fails; ends after the device is released once token is cancelled.
    /// </summary>
    public static async Task Play(ChannelReader<byte[]> reader, Action ended, CancellationToken token) {
        var buffer = new BufferedWaveProvider(Format) { BufferDuration = TimeSpan.FromSeconds(1), DiscardOnBufferOverflow = true };
        WasapiOut? output = null;
        try {
            output = new WasapiOut();
            output.PlaybackStopped += (_, e) => { if (e.Exception is not null) ended(); };
            output.Init(buffer);
            output.Play();
        } catch (Exception) {
            // A device that was opened but could not start is released as well.
            output?.Dispose();
            ended();
            return;
        }
        using (output) {
            try {
                await foreach (var packet in reader.ReadAllAsync(token))
                    buffer.AddSamples(packet, 0, packet.Length);
            } catch (OperationCanceledException) { }
            output.Stop();
        }
    }

    private static ISampleProvider ToStereo48k(ISampleProvider samples) {
        if (samples.WaveFormat.Channels == 1) samples = new MonoToStereoSampleProvider(samples);
        else if (samples.WaveFormat.Channels > 2) samples = new MultiplexingSampleProvider([samples], 2);
        return samples.WaveFormat.SampleRate == Format.SampleRate ? samples : new WdlResamplingSampleProvider(samples, Format.SampleRate);
    }
}
