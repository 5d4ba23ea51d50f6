/*
 * Makes four short interface sounds by synthesising 16-bit mono PCM WAV data at 44.1 kHz in memory
 * and wrapping each clip in its own preloaded SoundPlayer. A lazily created singleton builds all
 * four players once. Every Play method checks Enabled first and swallows playback exceptions.
 */
using System;
using System.IO;
using System.Media;

namespace JalraVo.Services;

/// <summary>
/// Synthesised launcher SFX — WAVs are generated in memory on first use, no asset files shipped.
/// One <see cref="SoundPlayer"/> per effect so overlapping plays (fast hovers) just restart the clip.
/// </summary>
public sealed class SoundService
{
    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe initialisation, so the synthesis in the constructor
    /// runs once even if Instance is first read concurrently.
    /// </summary>
    private static readonly Lazy<SoundService> LazyInstance = new(() => new SoundService());
    public static SoundService Instance => LazyInstance.Value;

    /// <summary>Отключается из настроек.</summary>
    public bool Enabled { get; set; } = true;

    private readonly SoundPlayer? _clickPlayer;
    private readonly SoundPlayer? _tabPlayer;
    private readonly SoundPlayer? _readyPlayer;
    private readonly SoundPlayer? _notifyPlayer;

    private SoundService()
    {
        try
        {
            // If one step throws, the players built before it still work, and the remaining ones
            // stay null, so their Play methods do nothing.
            _clickPlayer = CreatePlayer(GenerateClickSound());
            _tabPlayer = CreatePlayer(GenerateTabSound());
            _readyPlayer = CreatePlayer(GenerateReadySound());
            _notifyPlayer = CreatePlayer(GenerateNotifySound());
        }
        catch
        {
            // Звук — лишь отделка: в случае ошибки просто тихий лаунчер.
        }
    }

    /// <summary>Короткий щелчок с нисходящим тоном.</summary>
    public void PlayClick()
    {
        if (!Enabled) return;
        try { _clickPlayer?.Play(); } catch { /* тишина */ }
    }

    /// <summary>Переключение вкладок — восходящий свип.</summary>
    public void PlayTab()
    {
        if (!Enabled) return;
        try { _tabPlayer?.Play(); } catch { /* тишина */ }
    }

    /// <summary>Сигнал готовности — два восходящих тона.</summary>
    public void PlayReady()
    {
        if (!Enabled) return;
        try { _readyPlayer?.Play(); } catch { /* тишина */ }
    }

    /// <summary>Уведомление — двухтоновый сигнал.</summary>
    public void PlayNotification()
    {
        if (!Enabled) return;
        try { _notifyPlayer?.Play(); } catch { /* тишина */ }
    }

    private static SoundPlayer CreatePlayer(byte[] wavBytes)
    {
        var player = new SoundPlayer(new MemoryStream(wavBytes));
        player.Load(); // pre-decode, so the first play has no latency
        return player;
    }

    private static byte[] GenerateClickSound()
    {
        const int sampleRate = 44100;
        var samples = (int)(sampleRate * 0.038);
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, sampleRate, samples);
        for (var i = 0; i < samples; i++)
        {
            var t = (double)i / sampleRate;
            // The frequency falls linearly from 1400 Hz at the first sample toward 350 Hz at the
            // last.
            var frequency = 1400 - 1050 * ((double)i / samples);
            // The exponent reaches -8 at the clip's end, so the amplitude falls to about e^-8, or
            // 0.03%, of its start.
            var decay = Math.Exp(-8.0 * t / 0.038);
            // The peak is 0.45 × 0.25 ≈ 0.11 of full scale. Every effect shares the trailing 0.25
            // factor, and every peak stays below 0.2, so the short cast cannot overflow.
            var value = Math.Sin(2 * Math.PI * frequency * t) * decay * 0.45 * 0.25;
            bw.Write((short)(value * short.MaxValue));
        }
        return ms.ToArray();
    }

    private static byte[] GenerateTabSound()
    {
        const int sampleRate = 44100;
        var samples = (int)(sampleRate * 0.05);
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, sampleRate, samples);
        for (var i = 0; i < samples; i++)
        {
            var t = (double)i / sampleRate;
            // The pitch rises from 600 Hz toward 900 Hz, while the half-sine envelope starts and
            // ends at zero amplitude.
            var frequency = 600 + 300 * ((double)i / samples);
            var envelope = Math.Sin(Math.PI * ((double)i / samples));
            var value = Math.Sin(2 * Math.PI * frequency * t) * envelope * 0.35 * 0.25;
            bw.Write((short)(value * short.MaxValue));
        }
        return ms.ToArray();
    }

    private static byte[] GenerateReadySound()
    {
        const int sampleRate = 44100;
        const double first = 0.07;
        var samples = (int)(sampleRate * 0.24);
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, sampleRate, samples);
        for (var i = 0; i < samples; i++)
        {
            var t = (double)i / sampleRate;
            // 0.24 s gives 10584 samples. The first 0.07 s (3087 samples) play 750 Hz and the rest
            // play 1125 Hz. The phase uses the global t, while the decay restarts from localT at
            // the switch.
            var frequency = t < first ? 750.0 : 1125.0;
            var localT = t < first ? t : t - first;
            // The second tone lasts 0.17 s and decays to e^-5.5, about 0.4%. The first tone is cut
            // at localT 0.07, where the exponent is about -2.26, so its amplitude is still near
            // 10%.
            var decay = Math.Exp(-5.5 * localT / 0.17);
            var value = Math.Sin(2 * Math.PI * frequency * t) * decay * 0.5 * 0.25;
            bw.Write((short)(value * short.MaxValue));
        }
        return ms.ToArray();
    }

    private static byte[] GenerateNotifySound()
    {
        const int sampleRate = 44100;
        var samples = (int)(sampleRate * 0.11);
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, sampleRate, samples);
        for (var i = 0; i < samples; i++)
        {
            var t = (double)i / sampleRate;
            var decay = Math.Exp(-6.0 * t / 0.11);
            // This is 880 Hz plus a 1320 Hz partial at half strength. The sum peaks at no more
            // than 1.5 before scaling, which gives about 0.13 of full scale.
            var value = (Math.Sin(2 * Math.PI * 880 * t) + 0.5 * Math.Sin(2 * Math.PI * 1320 * t))
                      * decay * 0.35 * 0.25;
            bw.Write((short)(value * short.MaxValue));
        }
        return ms.ToArray();
    }

    private static void WriteWavHeader(BinaryWriter bw, int sampleRate, int samples)
    {
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts every byte after this field: 36 header bytes plus two per sample.
        // For example, the click's 1675 samples (0.038 s truncated) give 3386.
        bw.Write(36 + samples * 2);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
        bw.Write(16);
        bw.Write((short)1);       // PCM
        bw.Write((short)1);       // mono
        bw.Write(sampleRate);
        bw.Write(sampleRate * 2); // byte rate
        bw.Write((short)2);       // block align
        bw.Write((short)16);      // bits per sample
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        // The data chunk size is in bytes, and each 16-bit mono sample takes two of them.
        bw.Write(samples * 2);
    }
}
