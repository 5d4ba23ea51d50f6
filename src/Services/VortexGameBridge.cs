/*
 * Watches the game's log for lines that carry an RPC prefix, runs the command each line names
 * against the launcher API, and replies through JSON files in the game UI's bin folder. Start
 * stores the install folder, token and hwid, clears the duplicate-tracking state and launches a
 * background polling loop. WatchLogLoopAsync tails the log and hands each request to
 * ProcessRpcLineAsync. That method filters by session nonce and request id, dispatches the
 * command, and then writes a fresh snapshot to vx_live.json and a per-request vx_res_{id}.json.
 * BuildSnapshotAsync gathers profile, shop, wallet and referral data concurrently and tolerates
 * the failure of any one source. Every file is written through a temp-file-and-move helper, and
 * Stop cancels the loop and deletes leftover response and temp files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalraVo.Models;
using Application = System.Windows.Application;

namespace JalraVo.Services;

/// <summary>
/// Bridge between the game's cohtml UI and the launcher API.
/// The UI writes [VORTEX_RPC] lines into Game.log → launcher calls API →
/// writes Game/ui/cohtml/bin/vx_live.json and vx_res_{id}.json for the UI.
/// </summary>
internal sealed class VortexGameBridge : IDisposable
{
    /// <summary>
    /// Searched for anywhere within a log line; everything after it, trimmed, is treated as the
    /// JSON request.
    /// </summary>
    private const string RpcPrefix = "[VORTEX_RPC]";
    private readonly LauncherApiClient _api;
    private readonly ArmoryCatalogService _armoryCatalog;
    private CancellationTokenSource? _cts;
    private Task? _watchTask;
    /// <summary>
    /// Invoked after a command that succeeded and refreshed the snapshot. It runs on the background
    /// watcher thread, not the UI thread.
    /// </summary>
    private Action? _onStateChanged;
    /// <summary>
    /// A null naming policy keeps the PascalCase property names of the anonymous snapshot objects,
    /// so the UI reads keys such as OfferId or RubBalance exactly as written. The response wrapper
    /// has lowercase keys only because its properties are declared that way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false
    };
    /// <summary>
    /// Guards the three collections below, which are touched both by Start and by the watcher loop.
    /// </summary>
    private readonly object _rpcLock = new();
    /// <summary>
    /// Together with _processedOrder this forms a bounded set of seen request ids. The queue
    /// records insertion order, so the oldest id is forgotten once more than MaxProcessedRpcIds are
    /// held.
    /// </summary>
    private readonly HashSet<long> _processedIds = new();
    private readonly Queue<long> _processedOrder = new();
    /// <summary>
    /// Paths of the most recent response files. Only the newest four are kept on disk, and older
    /// ones are deleted as new responses are written.
    /// </summary>
    private readonly Queue<string> _recentResponsePaths = new();
    private const int MaxProcessedRpcIds = 1024;
    private string _installDir = "";
    private string _token = "";
    private string _hwid = "";
    /// <summary>
    /// A random 10-hex-character nonce, created once per bridge instance and not reset by Start.
    /// Snapshots publish it as Sid, and RPC lines whose sid differs are ignored, so requests from a
    /// UI that has not read this instance's snapshot are dropped.
    /// </summary>
    private string _sessionNonce = Guid.NewGuid().ToString("N")[..10];

    public VortexGameBridge(LauncherApiClient api, ArmoryCatalogService armoryCatalog)
    {
        _api = api;
        _armoryCatalog = armoryCatalog;
    }

    /// <summary>Seed bin/vx_live.json после логина (до старта Vortex), чтобы UI сразу видел данные.</summary>
    public async Task WriteInitialSnapshotAsync(
        string installDir,
        string token,
        string hwid,
        CancellationToken ct = default)
    {
        try
        {
            // Uses the token and hwid passed in rather than the fields, because Start may not have
            // run yet.
            var snapshot = await BuildSnapshotAsync(token, hwid, ct);
            WriteJsonAtomic(GetLivePath(installDir), snapshot);
        }
        catch
        {
            // Не блокируем запуск при ошибке seed.
        }
    }

    public void Start(string installDir, string token, string hwid, Action? onStateChanged = null)
    {
        // Stopping first means a restart never leaves two watcher loops running. It also removes
        // response files left by the previous run.
        Stop();

        _installDir = installDir;
        _token = token;
        _hwid = hwid;
        _onStateChanged = onStateChanged;

        // Clearing the seen ids lets a new UI session reuse ids from 1 again. Old log lines are
        // not replayed because the watcher starts reading at the current end of the log.
        lock (_rpcLock)
        {
            _processedIds.Clear();
            _processedOrder.Clear();
            _recentResponsePaths.Clear();
        }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Passing the token to Task.Run means the loop never starts if cancellation happens before
        // it is scheduled.
        _watchTask = Task.Run(() => WatchLogLoopAsync(installDir, ct), ct);
    }

    public void Stop()
    {
        // The fields are detached before waiting, so a following Start always creates a fresh
        // token source and task.
        var cts = _cts;
        var task = _watchTask;
        _cts = null;
        _watchTask = null;
        try { cts?.Cancel(); } catch { }
        // Waits at most 500 ms. If the loop is still inside an API call, Stop carries on and the
        // loop ends at its next cancellation check. The exception raised by waiting on a cancelled
        // task is swallowed.
        try { task?.Wait(500); } catch { }
        try { cts?.Dispose(); } catch { }

        // Uses the folder from the last Start; before any Start it is empty and no cleanup
        // happens.
        if (!string.IsNullOrWhiteSpace(_installDir))
            CleanupResponseFiles(_installDir);
    }

    public void Dispose() => Stop();

    private static string GetCohtmlBinDir(string installDir) =>
        Path.Combine(installDir, "Game", "ui", "cohtml", "bin");

    private static string GetLivePath(string installDir) =>
        Path.Combine(GetCohtmlBinDir(installDir), "vx_live.json");

    private static string GetResponsePath(string installDir, long reqId) =>
        Path.Combine(GetCohtmlBinDir(installDir), $"vx_res_{reqId}.json");

    private static void WriteJsonAtomic(string targetPath, object payload)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        // The temp file sits next to the target with a unique name, so the move stays on one
        // volume and concurrent writers never share a temp file.
        var tempPath = $"{targetPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tempPath, JsonSerializer.Serialize(payload, JsonOptions), new UTF8Encoding(false));
            // Up to four move attempts, sleeping 25, 50 and 75 ms between them while the UI may
            // hold the target open. The attempt < 3 filter lets the fourth IOException or
            // UnauthorizedAccessException reach the caller.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    File.Move(tempPath, targetPath, overwrite: true);
                    return;
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 3)
                {
                    Thread.Sleep(25 * (attempt + 1));
                }
            }
        }
        finally
        {
            // The temp file still exists here only if the move did not happen, whether because
            // serialization, writing or every move attempt failed.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
                // Tmp может остаться у другого чтения.
            }
        }
    }

    /// <summary>
    /// Deletes every vx_res_*.json and every *.tmp file in the bin folder, whoever created them.
    /// vx_live.json is left in place for the UI.
    /// </summary>
    private static void CleanupResponseFiles(string installDir)
    {
        try
        {
            var dir = GetCohtmlBinDir(installDir);
            if (!Directory.Exists(dir))
                return;
            foreach (var path in Directory.GetFiles(dir, "vx_res_*.json"))
            {
                try { File.Delete(path); } catch { }
            }

            foreach (var path in Directory.GetFiles(dir, "*.tmp"))
            {
                try { File.Delete(path); } catch { }
            }
        }
        catch
        {
            // best-effort
        }
    }

    private async Task WatchLogLoopAsync(string installDir, CancellationToken ct)
    {
        // The game log sits directly in the install folder, not under Game.
        var logPath = Path.Combine(installDir, "Game.log");
        // Строки прошлых запусков игры не повторяем: читаем только то, что допишется.
        long offset = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;
        string carry = "";
        // The decoder is kept across reads, so a multi-byte UTF-8 character split between two
        // reads is still decoded correctly.
        var decoder = Encoding.UTF8.GetDecoder();

        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (File.Exists(logPath))
                {
                    // ReadWrite and Delete sharing let the game keep appending to the log, or
                    // replace it, while the file is open here.
                    using var fs = new FileStream(
                        logPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);

                    // A file shorter than the saved offset means it was truncated or recreated.
                    // Reading restarts from byte 0, and the partial line and decoder state are
                    // dropped.
                    if (fs.Length < offset)
                    {
                        offset = 0;
                        carry = "";
                        decoder.Reset();
                    }

                    if (fs.Length > offset)
                    {
                        fs.Seek(offset, SeekOrigin.Begin);
                        // Reads at most 512 KiB per pass; a larger backlog is consumed over the
                        // following 90 ms iterations.
                        var toRead = (int)Math.Min(fs.Length - offset, 512 * 1024);
                        var buf = new byte[toRead];
                        var n = await fs.ReadAsync(buf.AsMemory(0, toRead), ct);
                        if (n > 0)
                        {
                            offset += n;
                            var chars = new char[Encoding.UTF8.GetMaxCharCount(n)];
                            // Passing flush false keeps trailing bytes of an incomplete character
                            // inside the decoder for the next read.
                            var m = decoder.GetChars(buf, 0, n, chars, 0, false);
                            var chunk = carry + new string(chars, 0, m);
                            // Only text up to the last newline is processed. For example, with
                            // "a\n[VORTEX_RPC]{\"id\"" the "a\n" part is handled and the
                            // unfinished request is carried into the next pass.
                            var lastNl = chunk.LastIndexOf('\n');
                            if (lastNl >= 0)
                            {
                                var complete = chunk[..(lastNl + 1)];
                                carry = chunk[(lastNl + 1)..];
                                // Splitting on '\n' leaves '\r' on CRLF lines and an empty final
                                // element. The Trim below removes the '\r', and empty elements
                                // never contain the prefix.
                                foreach (var line in complete.Split('\n'))
                                {
                                    var idx = line.IndexOf(RpcPrefix, StringComparison.Ordinal);
                                    if (idx < 0)
                                        continue;
                                    var json = line[(idx + RpcPrefix.Length)..].Trim();
                                    if (!string.IsNullOrEmpty(json))
                                        await ProcessRpcLineAsync(json, ct);
                                }
                            }
                            else
                            {
                                // With no newline at all, the text is carried forward unless it
                                // exceeds 1 << 20 (1,048,576) characters, in which case it is
                                // discarded to bound memory.
                                carry = chunk.Length > 1 << 20 ? "" : chunk;
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // transient
            }

            try
            {
                // Poll interval of 90 ms; cancellation during the delay ends the loop.
                await Task.Delay(90, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ProcessRpcLineAsync(string jsonLine, CancellationToken ct)
    {
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(jsonLine);
            // The root is cloned so it stays usable after the JsonDocument is disposed.
            root = doc.RootElement.Clone();
        }
        catch
        {
            return;
        }

        // A missing sid becomes "", which can never equal the 10-character nonce.
        var sid = root.TryGetProperty("sid", out var sidEl) ? sidEl.GetString() : "";
        if (!string.Equals(sid, _sessionNonce, StringComparison.Ordinal))
            return;

        // The id must be a positive 64-bit integer, because it names the response file the UI
        // waits for.
        if (!root.TryGetProperty("id", out var idEl) || !idEl.TryGetInt64(out var reqId) || reqId <= 0)
            return;

        lock (_rpcLock)
        {
            // A repeated id is ignored, so the same request never gets a second response or a
            // second API call while its id is still remembered.
            if (!_processedIds.Add(reqId))
                return;

            _processedOrder.Enqueue(reqId);
            // Evicts the oldest ids beyond 1024. An id older than that window would be processed
            // again if it reappeared.
            while (_processedOrder.Count > MaxProcessedRpcIds)
            {
                var old = _processedOrder.Dequeue();
                _processedIds.Remove(old);
            }
        }

        var cmd = root.TryGetProperty("cmd", out var cmdEl) ? cmdEl.GetString() ?? "" : "";
        var ok = false;
        var msg = "";
        // When true, the snapshot is rebuilt and embedded in the response, and the state callback
        // fires on success. Local validation failures set it to false to skip the API round trip.
        var refreshSnapshot = true;

        try
        {
            switch (cmd)
            {
                case "sync":
                    ok = true;
                    msg = "Данные аккаунта и магазина обновлены.";
                    break;
                case "buy":
                {
                    // A missing or non-integer offer_id becomes 0 and is rejected before any API
                    // call.
                    var offerId = root.TryGetProperty("offer_id", out var offerEl) && offerEl.TryGetInt32(out var oid) ? oid : 0;
                    if (offerId <= 0)
                    {
                        msg = "Некорректный товар.";
                        refreshSnapshot = false;
                        break;
                    }
                    var result = await _api.ShopBuyAsync(_token, _hwid, offerId, ct);
                    ok = result.IsSuccess;
                    // A server message always wins; the fallback text is used only when the server
                    // returned none.
                    msg = result.Message ?? (ok ? "Покупка выполнена! Предмет доставлен в игру." : "Не удалось выполнить покупку.");
                    break;
                }
                case "exchange":
                {
                    // The currency is not checked here; a missing or non-string value is sent to
                    // the API as "".
                    var currency = root.TryGetProperty("currency", out var curEl) && curEl.ValueKind == JsonValueKind.String
                        ? curEl.GetString() ?? ""
                        : "";
                    var amount = root.TryGetProperty("amount", out var amtEl) && amtEl.TryGetInt64(out var amt) ? amt : 0;
                    if (amount <= 0)
                    {
                        msg = "Укажите корректное количество валюты.";
                        refreshSnapshot = false;
                        break;
                    }
                    var exchangeResult = await _api.ShopExchangeAsync(_token, _hwid, currency, amount, ct);
                    ok = exchangeResult.IsSuccess;
                    msg = exchangeResult.Message ?? (ok ? "Обмен валюты успешно выполнен!" : "Ошибка обмена валюты.");
                    break;
                }
                case "topup":
                {
                    var amount = root.TryGetProperty("amount", out var amtEl) && amtEl.TryGetInt64(out var amt) ? amt : 0;
                    var email = root.TryGetProperty("email", out var emailEl) && emailEl.ValueKind == JsonValueKind.String
                        ? (emailEl.GetString() ?? "").Trim()
                        : "";
                    if (amount <= 0)
                    {
                        msg = "Укажите сумму пополнения.";
                        refreshSnapshot = false;
                        break;
                    }
                    var payResult = await _api.PaymentCreateAsync(_token, _hwid, amount, email, ct);
                    // The confirmation URL must be an absolute http or https address before it is
                    // handed to the shell, which opens it with the default handler.
                    var payUrlValid = Uri.TryCreate(
                        payResult.Data?.ConfirmationUrl ?? "",
                        UriKind.Absolute,
                        out var payUri) && (payUri.Scheme == Uri.UriSchemeHttps || payUri.Scheme == Uri.UriSchemeHttp);
                    // Success requires both a successful API result and a usable URL.
                    ok = payResult.IsSuccess && payUrlValid;
                    if (ok && payUri is not null)
                    {
                        var psi = new System.Diagnostics.ProcessStartInfo(payUri.AbsoluteUri)
                        {
                            UseShellExecute = true
                        };
                        // Only the process handle is disposed; the browser keeps running.
                        System.Diagnostics.Process.Start(psi)?.Dispose();
                        msg = "Страница оплаты ЮKassa открыта в браузере. После оплаты нажмите «Обновить».";
                    }
                    else
                    {
                        msg = payResult.Message ?? "Не удалось создать платёж ЮKassa.";
                    }
                    // No snapshot refresh here, since the balance changes only after payment
                    // completes; the message tells the user to trigger a sync.
                    refreshSnapshot = false;
                    break;
                }
                case "pin":
                {
                    var pin = root.TryGetProperty("pincode", out var pinEl) && pinEl.ValueKind == JsonValueKind.String
                        ? (pinEl.GetString() ?? "").Trim()
                        : "";
                    if (string.IsNullOrWhiteSpace(pin))
                    {
                        msg = "Введите пин-код.";
                        refreshSnapshot = false;
                        break;
                    }
                    var pinResult = await _api.ActivatePinAsync(_token, _hwid, pin, ct);
                    ok = pinResult.IsSuccess;
                    msg = pinResult.Message ?? (ok ? "Пин-код успешно активирован!" : "Неверный или уже использованный пин-код.");
                    break;
                }
                case "claim_ref":
                {
                    // A missing or non-integer tier is sent to the API as 0 without a local check.
                    var tier = root.TryGetProperty("tier", out var tierEl) && tierEl.TryGetInt32(out var t) ? t : 0;
                    var claimResult = await _api.ClaimReferralTierAsync(_token, _hwid, tier, ct);
                    ok = claimResult.IsSuccess;
                    msg = claimResult.Message ?? (ok ? "Реферальная награда получена!" : "Не удалось получить награду.");
                    break;
                }
                case "copy":
                {
                    // A non-string text value makes GetString throw, which the catch below turns
                    // into an error response.
                    var text = root.TryGetProperty("text", out var tEl) ? tEl.GetString() ?? "" : "";
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // Clipboard access has to happen on the WPF UI thread, so it is marshalled
                        // through the dispatcher. If the application is shutting down, the copy is
                        // skipped but success is still reported.
                        var dispatcher = Application.Current?.Dispatcher;
                        if (dispatcher is not null && !dispatcher.HasShutdownStarted)
                            await dispatcher.InvokeAsync(() => System.Windows.Clipboard.SetText(text));
                        ok = true;
                        msg = "Реферальная ссылка скопирована в буфер обмена.";
                    }
                    else
                    {
                        msg = "Ссылка пока недоступна.";
                    }
                    refreshSnapshot = false;
                    break;
                }
                default:
                    msg = "Неизвестная команда: " + cmd;
                    refreshSnapshot = false;
                    break;
            }
        }
        catch (Exception ex)
        {
            ok = false;
            msg = "Ошибка запроса: " + ex.Message;
        }

        // Stays null when no refresh was requested or the build failed, so the response carries
        // snapshot: null.
        object? liveSnapshot = null;
        if (refreshSnapshot)
        {
            try
            {
                liveSnapshot = await BuildSnapshotAsync(_token, _hwid, ct);
                WriteJsonAtomic(GetLivePath(_installDir), liveSnapshot);
            }
            catch
            {
                // ответ без snapshot
            }
        }

        try
        {
            var resPath = GetResponsePath(_installDir, reqId);
            WriteJsonAtomic(resPath, new { id = reqId, ok, message = msg, snapshot = liveSnapshot });
            lock (_rpcLock)
            {
                // Keeps the four newest response paths; older files are deleted. The path just
                // written is never deleted.
                _recentResponsePaths.Enqueue(resPath);
                while (_recentResponsePaths.Count > 4)
                {
                    var old = _recentResponsePaths.Dequeue();
                    if (!string.Equals(old, resPath, StringComparison.OrdinalIgnoreCase) && File.Exists(old))
                    {
                        try { File.Delete(old); } catch { }
                    }
                }
            }
        }
        catch
        {
            // Ответ — best-effort.
        }

        // The host is notified only when the command succeeded and its data was refreshed.
        if (ok && refreshSnapshot)
        {
            try
            {
                _onStateChanged?.Invoke();
            }
            catch
            {
                // UI refresh is best-effort.
            }
        }
    }

    private async Task<object> BuildSnapshotAsync(string token, string hwid, CancellationToken ct)
    {
        // Параллельные запросы profile/shop/wallet/referrals.
        var profileTask = _api.GetProfileAsync(token, hwid, ct);
        // All four requests are started before any await, so they run concurrently.
        var shopTask = _api.GetShopCatalogAsync(token, hwid, "", "", ct);
        var walletTask = _api.GetWalletAsync(token, hwid, ct);
        var referralsTask = _api.GetReferralsAsync(token, hwid, ct);

        // Each result is awaited in its own try, so a failed source leaves its variable null and
        // the defaults below apply.
        ProfileInfo? profile = null;
        string? role = null;
        ShopData? shop = null;
        WalletData? wallet = null;
        ReferralsData? refData = null;
        try
        {
            var profileResponse = await profileTask;
            profile = profileResponse.Data;
            role = profileResponse.Role;
        }
        catch
        {
            // profile optional in snapshot
        }

        try
        {
            var shopResponse = await shopTask;
            shop = shopResponse.Data;
        }
        catch
        {
            // shop optional in snapshot
        }

        try
        {
            var walletResponse = await walletTask;
            wallet = walletResponse.Data;
        }
        catch
        {
            // wallet optional in snapshot
        }

        try
        {
            var referralsResponse = await referralsTask;
            refData = referralsResponse.Data;
        }
        catch
        {
            // referrals optional in snapshot
        }

        var payments = wallet?.Payments;

        // Hidden offers are dropped before mapping.
        var offers = (shop?.Offers ?? new List<ShopOffer>())
            .Where(o => !o.Hidden)
            .ToList();
        // Display names are resolved concurrently for all offers. A non-blank catalog name
        // replaces the offer's own name, and an offer without an expiration is treated as
        // permanent for the lookup.
        var mappedOffers = await Task.WhenAll(offers.Select(async o =>
        {
            var displayName = o.DisplayName;
            try
            {
                var armory = await _armoryCatalog.ResolveAsync(new ProfileItem
                {
                    Name = o.Name,
                    DisplayName = o.DisplayName,
                    Permanent = string.IsNullOrWhiteSpace(o.Expiration)
                });
                if (!string.IsNullOrWhiteSpace(armory.DisplayName))
                    displayName = armory.DisplayName;
            }
            catch
            {
                // catalog optional
            }

            return new
            {
                OfferId = o.OfferId,
                Name = o.Name,
                DisplayName = displayName,
                Currency = o.Currency,
                Price = o.Price,
                PriceOrigin = o.PriceOrigin,
                Discount = o.Discount,
                Rank = o.Rank,
                DurationText = o.DurationText,
                Featured = o.Featured,
                Category = ClassifyOffer(o.Name)
            };
        }));

        var referralTiers = (refData?.Tiers ?? new List<ReferralTierItem>())
            .Select(t => new
            {
                Tier = t.Tier,
                Target = t.Target,
                Title = t.Title,
                Description = t.Description,
                NominalText = t.NominalText,
                Status = t.Status,
                Progress = t.Progress
            })
            .ToList();

        var referrals = (refData?.Referrals ?? new List<ReferralFriendItem>())
            .Select(f => new { Login = f.Login, Date = f.Date ?? "" })
            .ToList();

        // Ts is local wall-clock time as HH:mm:ss. The profile's own role takes precedence over
        // the role field of the response.
        return new
        {
            Sid = _sessionNonce,
            Ts = DateTimeOffset.Now.ToString("HH:mm:ss"),
            Profile = new
            {
                Username = profile?.Username ?? "",
                Nick = profile?.Nick ?? "",
                Rank = profile?.Rank ?? 0,
                ClanName = profile?.ClanName ?? "",
                Role = !string.IsNullOrWhiteSpace(profile?.Role) ? profile!.Role : role ?? "",
                RubBalance = wallet?.RubBalance ?? 0,
                CryMoney = profile?.CryMoney ?? 0,
                CrownMoney = profile?.CrownMoney ?? 0,
                GameMoney = profile?.GameMoney ?? 0,
                ItemCount = profile?.ItemCount ?? 0,
                PvpKills = profile?.Statistics?.PvpKills ?? 0,
                PvpDeaths = profile?.Statistics?.PvpDeaths ?? 0,
                PvpWins = profile?.Statistics?.PvpWins ?? 0,
                PvpLosses = profile?.Statistics?.PvpLosses ?? 0,
                PveKills = profile?.Statistics?.PveKills ?? 0
            },
            Wallet = new
            {
                RubBalance = wallet?.RubBalance ?? 0,
                YookassaEnabled = payments?.YookassaEnabled ?? false,
                SendReceipt = payments?.SendReceipt ?? false,
                MinRub = payments?.MinAmount ?? 50L,
                MaxRub = payments?.MaxAmount ?? 50000L,
                RateGameMoney = payments?.RateGameMoney ?? 20L,
                RateCryMoney = payments?.RateCryMoney ?? 10L,
                RateCrownMoney = payments?.RateCrownMoney ?? 5L
            },
            Shop = new
            {
                Enabled = shop?.Settings?.Enabled ?? true,
                DisabledMessage = shop?.Settings?.DisabledMessage ?? "",
                GlobalDiscount = shop?.Settings?.GlobalDiscount ?? 0,
                Offers = mappedOffers
            },
            Referrals = new
            {
                ReferralCode = refData?.ReferralCode ?? "",
                ReferralLink = refData?.ReferralLink ?? "",
                ReferralCount = refData?.ReferralCount ?? 0,
                Tiers = referralTiers,
                Referrals = referrals
            }
        };
    }

    /// <summary>
    /// Maps an item name to a UI category by prefix, after trimming and lowercasing. Prefixes are
    /// checked in order and the first match wins; for example " SMG01" becomes "smg01", misses ar,
    /// mg and sr, and returns "smg".
    /// </summary>
    private static string ClassifyOffer(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "other";
        var n = name.Trim().ToLowerInvariant();
        if (n.StartsWith("ar", StringComparison.Ordinal) || n.StartsWith("mg", StringComparison.Ordinal))
            return "ar";
        if (n.StartsWith("sr", StringComparison.Ordinal))
            return "sr";
        if (n.StartsWith("smg", StringComparison.Ordinal))
            return "smg";
        if (n.StartsWith("shg", StringComparison.Ordinal))
            return "shg";
        if (n.StartsWith("pt", StringComparison.Ordinal))
            return "pt";
        if (n.StartsWith("kn", StringComparison.Ordinal))
            return "kn";
        if (n.StartsWith("helmet", StringComparison.Ordinal)
            || n.StartsWith("vest", StringComparison.Ordinal)
            || n.StartsWith("gloves", StringComparison.Ordinal)
            || n.StartsWith("boots", StringComparison.Ordinal)
            || n.StartsWith("fbs", StringComparison.Ordinal)
            || n.StartsWith("shared_", StringComparison.Ordinal)
            || n.StartsWith("skin", StringComparison.Ordinal))
            return "gear";
        return "other";
    }
}
