/*
 * Checks a PCM16 WAV byte array and transcodes its audio into an in-memory M4A file with AAC
 * audio. Parse walks the RIFF chunks and accepts only one fmt chunk for mono 16-bit PCM at 44.1 or
 * 48 kHz plus one data chunk. It returns where that data lies and how long it plays. EncodeAsync
 * feeds that data region to a MediaStreamSource in 20 ms samples and lets MediaTranscoder write
 * the result to a memory stream. It then copies the bytes out and reopens them to compare
 * durations before returning them. Sample packets are zeroed once processed, and the encoded copy
 * is zeroed if a later step throws.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Media.Transcoding;
using Windows.Storage.Streams;
using CaltaTor.Core;
namespace CaltaTor.Windows.Platform;
/// <summary>Where the PCM data of a parsed recording lies and how long it plays.</summary>
internal sealed record OnceVoiceAacParts(int Rate, int Channels, int Offset, int Length, TimeSpan Duration);
/// <summary>Validates recorded PCM before the sender-local AAC transcoding.</summary>
public static class OnceVoiceAacEncoder
{
    internal static OnceVoiceAacParts Parse(ReadOnlySpan<byte> wav)
    {
        // The RIFF size field must equal the total length minus 8, so trailing bytes after the
        // last chunk are rejected.
        if (wav.Length < 44 || wav.Length > 125_829_120 || !HasTag(wav[..4], "RIFF") || !HasTag(wav[8..12], "WAVE") || BinaryPrimitives.ReadUInt32LittleEndian(wav[4..]) != wav.Length - 8)
            throw new ClientException("Запись WAV повреждена.");
        int rate = 0, channels = 0, dataOffset = 0, dataLength = 0;
        bool hasFormat = false;
        // Each chunk has an 8-byte header: a 4-byte tag and a little-endian 4-byte size.
        for (int offset = 12; offset < wav.Length;)
        {
            if (wav.Length - offset < 8) throw new ClientException("Неполный WAV.");
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(wav[(offset + 4)..]);
            // Bounding size by the remaining bytes keeps every later slice of this chunk inside
            // the array and makes the int cast exact.
            if (size > int.MaxValue || size > wav.Length - offset - 8) throw new ClientException("Неполный WAV.");
            int length = (int)size;
            int start = offset + 8;
            if (HasTag(wav[offset..(offset + 4)], "fmt "))
            {
                // This requires format tag 1 at the chunk start and 16 bits per sample at offset
                // 14; a second fmt chunk is rejected.
                if (hasFormat || length < 16 || BinaryPrimitives.ReadUInt16LittleEndian(wav[start..]) != 1 || BinaryPrimitives.ReadUInt16LittleEndian(wav[(start + 14)..]) != 16) throw new ClientException("Нужна запись PCM16.");
                channels = BinaryPrimitives.ReadUInt16LittleEndian(wav[(start + 2)..]);
                rate = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(wav[(start + 4)..]));
                // Block align must be 2 and byte rate must be rate × 2; for example, 48000 Hz
                // needs 96000 bytes per second.
                if (channels != 1 || (rate != 44100 && rate != 48000) || BinaryPrimitives.ReadUInt16LittleEndian(wav[(start + 12)..]) != 2 || BinaryPrimitives.ReadUInt32LittleEndian(wav[(start + 8)..]) != (uint)(rate * 2)) throw new ClientException("Для одноразового сообщения нужна запись 44,1 или 48 кГц, моно.");
                hasFormat = true;
            }
            else if (HasTag(wav[offset..(offset + 4)], "data"))
            {
                // A data chunk always starts at offset 20 or later, so 0 means none has been seen
                // yet.
                if (dataOffset != 0) throw new ClientException("Несколько звуковых потоков не поддерживаются.");
                dataOffset = start; dataLength = length;
            }
            // Chunks are padded to even length: a 17-byte chunk at offset 12 moves the next header
            // to 12 + 8 + 17 + 1 = 38.
            offset = checked(start + length + (length & 1));
            if (offset > wav.Length) throw new ClientException("Неполный WAV.");
        }
        if (!hasFormat || dataOffset == 0 || dataLength < 2 || dataLength % 2 != 0) throw new ClientException("Запись не содержит PCM-аудио.");
        // For example, 960,000 data bytes at 48 kHz give 960000 / 96000 = 10 seconds.
        var duration = TimeSpan.FromSeconds(dataLength / (double)(rate * 2));
        if (duration.TotalSeconds > 1201) throw new ClientException("Максимальная длительность записи — 20 минут.");
        return new OnceVoiceAacParts(rate, channels, dataOffset, dataLength, duration);
    }
    public static async Task<OnceVoiceEncoded> EncodeAsync(byte[] wav, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var pcm = Parse(wav);
        var source = new MediaStreamSource(new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm((uint)pcm.Rate, 1, 16))) { CanSeek = false, Duration = pcm.Duration, BufferTime = TimeSpan.Zero };
        // This is the byte position within the data chunk, shared across SampleRequested calls.
        int nextOffset = 0;
        source.Starting += (_, e) => e.Request.SetActualStartPosition(TimeSpan.Zero);
        source.SampleRequested += (_, e) =>
        {
            // A null sample ends the stream, both when cancellation is requested and when all data
            // has been sent.
            if (ct.IsCancellationRequested || nextOffset >= pcm.Length) { e.Request.Sample = null; return; }
            // 20 ms bounds every packet.
            int length = Math.Min((pcm.Rate / 50) * 2, pcm.Length - nextOffset);
            // At 48 kHz a packet is 48000 / 50 × 2 = 1920 bytes; the last packet may be shorter.
            byte[] packet = wav.AsSpan(pcm.Offset + nextOffset, length).ToArray();
            // The timestamp comes from the byte position, so the second 1920-byte packet at 48 kHz
            // starts at 20 ms.
            var sample = MediaStreamSample.CreateFromBuffer(packet.AsBuffer(), TimeSpan.FromSeconds(nextOffset / (double)(pcm.Rate * 2)));
            sample.Duration = TimeSpan.FromSeconds(length / (double)(pcm.Rate * 2));
            sample.Processed += (_, _) => CryptographicOperations.ZeroMemory(packet);
            nextOffset += length; e.Request.Sample = sample;
        };
        var profile = MediaEncodingProfile.CreateM4a(AudioEncodingQuality.High);
        // The output is 48 kHz mono at 96 kbps whatever the input rate was.
        profile.Audio = AudioEncodingProperties.CreateAac(48_000, 1, 96_000);
        using var destination = new InMemoryRandomAccessStream();
        // Declared outside try so the catch can zero a partially used buffer.
        byte[]? encoded = null;
        try
        {
            var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = false };
            var prepared = await transcoder.PrepareMediaStreamSourceTranscodeAsync(source, destination, profile).AsTask(ct);
            if (!prepared.CanTranscode) throw new ClientException("Кодировщик AAC недоступен в этой установке Windows.");
            await prepared.TranscodeAsync().AsTask(ct);
            ct.ThrowIfCancellationRequested();
            if (destination.Size is < 16 or > 32L * 1024 * 1024) throw new ClientException("Не удалось получить голосовое сообщение допустимого размера.");
            destination.Seek(0);
            encoded = new byte[checked((int)destination.Size)];
            using var reader = new DataReader(destination.GetInputStreamAt(0));
            // A short read would leave zero bytes at the end of encoded, so it fails instead.
            if (await reader.LoadAsync((uint)encoded.Length).AsTask(ct) != encoded.Length) throw new ClientException("Неполная запись AAC.");
            reader.ReadBytes(encoded);
            // Reopen the completed asset before publishing it: this catches incomplete
            // MP4 finalization that a successful transcoder return alone could miss.
            using var playable = new OnceVoiceMemoryPlayer();
            await playable.PrepareAsync(encoded, ct, true);
            // Up to one second of drift between the reopened file and the source is tolerated.
            if (Math.Abs(playable.Duration.TotalSeconds - pcm.Duration.TotalSeconds) > 1) throw new ClientException("Длительность готовой записи не совпадает с исходной.");
            ct.ThrowIfCancellationRequested();
            // The reported seconds round up and are clamped; for example, 10.3 s becomes 11.
            return new OnceVoiceEncoded(encoded, Math.Clamp((int)Math.Ceiling(playable.Duration.TotalSeconds), 1, 1201));
        }
        catch { if (encoded is not null) CryptographicOperations.ZeroMemory(encoded); throw; }
    }
    /// <summary>
    /// Comparison is byte-exact against the ASCII bytes, so the span must match the tag's length.
    /// </summary>
    internal static bool HasTag(ReadOnlySpan<byte> bytes, string text) => bytes.SequenceEqual(Encoding.ASCII.GetBytes(text));
}
