/*
 * Plays notification sounds chosen by key, index or label, where each maps to an entry in the same
 * choice table. PlayConfigured reads the active store's settings, while the preview methods play a
 * choice directly; both go through Play. Play looks for an mp3 under the application's Assets
 * folder and beeps instead if none exists. Otherwise playback runs on the WPF dispatcher, with a
 * lock-guarded single player that replaces any sound already playing.
 */
using System.IO;
using System.Windows.Media;
using WooDesktop.Core.Config;

namespace WooDesktop.Core.Sound;

public static class SoundService
{
    private static readonly object Gate = new();
    private static MediaPlayer? _player;

    /// <summary>
    /// Position matters: indexes map to keys by order, and the fallback beep pitch comes from the
    /// index.
    /// </summary>
    public static readonly (string Key, string Label)[] Choices =
    [
        ("sound1", "نوتیفیکیشن ملایم"),
        ("sound2", "نوتیفیکیشن کوتاه"),
        ("sound3", "نوتیفیکیشن واضح"),
        ("sound4", "تأیید پذیرش"),
        ("sound5", "دینگ کارتونی"),
        ("sound6", "دینگ ساده"),
        ("sound7", "دینگ زنگ\u200Cدار"),
        ("sound8", "دینگ\u200Cدنگ")
    ];

    public static string KeyFromIndex(int index)
    {
        // Out-of-range indexes, including -1, fall back to the first entry.
        if (index < 0 || index >= Choices.Length) return Choices[0].Key;
        return Choices[index].Key;
    }

    public static string? KeyFromLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return null;
        foreach (var choice in Choices)
            if (choice.Label == label) return choice.Key;
        return null;
    }

    public static int IndexFromKey(string? key)
    {
        // A null key counts as "sound1", and an unknown key also gives index 0.
        var n = (key ?? "sound1").Trim().ToLowerInvariant();
        for (var i = 0; i < Choices.Length; i++)
            if (Choices[i].Key == n) return i;
        return 0;
    }

    public static void PlayConfigured(string? forceType = null)
    {
        var cfg = ConfigService.Load();
        // Without a forced type, a missing store or a null flag means no sound.
        if (forceType == null && cfg.ActiveStore?.OrderSoundEnabled != true) return;
        var kind = (forceType ?? cfg.ActiveStore?.OrderSoundType ?? "sound1").Trim().ToLowerInvariant();
        if (Choices.All(c => c.Key != kind)) kind = "sound1";
        Play(kind);
    }

    public static void PlayPreview(string kind) => Play(kind);
    public static void PlayPreviewByIndex(int index) => Play(KeyFromIndex(index));
    /// <summary>
    /// An unknown label plays the first choice.
    /// </summary>
    public static void PlayPreviewByLabel(string label) => Play(KeyFromLabel(label) ?? KeyFromIndex(-1));

    private static void Play(string kind)
    {
        var path = ResolvePath(kind);
        if (path == null)
        {
            // The pitch is 440 + index × 80 Hz for 180 ms, so "sound3" (index 2) gives 600 Hz.
            Console.Beep(440 + (IndexFromKey(kind) * 80), 180);
            return;
        }
        var uri = new Uri(path);
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // MediaPlayer is tied to a dispatcher thread, so calls from other threads are posted
        // there.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => PlayCore(kind, uri)));
            return;
        }
        PlayCore(kind, uri);
    }

    private static void PlayCore(string kind, Uri uri)
    {
        lock (Gate)
        {
            try
            {
                if (_player != null)
                {
                    _player.Stop();
                    _player.Close();
                    _player = null;
                }
                var player = new MediaPlayer { Volume = 1.0 };
                _player = player;
                player.MediaEnded += (_, _) =>
                {
                    lock (Gate)
                    {
                        // This check stops a late MediaEnded from an older player from clearing a
                        // newer one.
                        if (ReferenceEquals(_player, player))
                        {
                            player.Close();
                            _player = null;
                        }
                    }
                };
                player.MediaFailed += (_, _) => Console.Beep(440 + (IndexFromKey(kind) * 80), 180);
                player.Open(uri);
                player.Play();
            }
            catch
            {
                Console.Beep(440 + (IndexFromKey(kind) * 80), 180);
            }
        }
    }

    private static string? ResolvePath(string kind)
    {
        // Both folder casings are tried, and the first existing full path wins, or null if neither
        // exists.
        var file = kind.Trim().ToLowerInvariant() + ".mp3";
        return new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", file),
            Path.Combine(AppContext.BaseDirectory, "Assets", "sounds", file)
        }
        .Select(Path.GetFullPath)
        .FirstOrDefault(File.Exists);
    }
}
