using System.Text.Json.Nodes;

namespace VortexServer;

// Player-facing API types: sign in, profile, shop, wallet, referrals, support, rewards, guard.
public sealed partial class GameState
{
    private JsonObject SignedIn(Account a, string message)
    {
        string token = NewToken(), refresh = NewToken();
        _tokens[token] = a;
        _refreshTokens[refresh] = a;
        a.LastSeen = DateTime.UtcNow;
        var answer = Session(a, message);
        answer["token"] = token;
        answer["refresh_token"] = refresh;
        return answer;
    }

    private static JsonObject Session(Account a, string message)
    {
        var answer = Ok(message);
        answer["role"] = a.Role;
        answer["account_id"] = a.Id;
        answer["permissions"] = Arr(Permissions(a.Role).Select(p => (JsonNode?)p));
        return answer;
    }

    private JsonObject Register(JsonObject d)
    {
        string login = Str(d, "login").Trim(), password = Str(d, "password"), invite = Str(d, "inviteKey").Trim(), hwid = Str(d, "hwid");
        if (invite.Length == 0) return Fail("Регистрация возможна только по ключу приглашения.");
        var referrer = _accounts.FirstOrDefault(a => a.ReferralCode.Equals(invite, StringComparison.OrdinalIgnoreCase));
        if (!invite.Equals(InviteKey, StringComparison.OrdinalIgnoreCase) && referrer == null) return Fail("Ключ приглашения недействителен.");
        if (!LoginPattern().IsMatch(login)) return Fail("Логин: от 3 до 20 латинских букв, цифр или «_».");
        if (password.Length < 6) return Fail("Пароль должен быть не короче 6 символов.");
        if (Find(login) != null) return Fail("Этот логин уже занят.");

        var account = AddAccount(login, password, "user", login);
        account.ReferredBy = referrer?.Id ?? 0;
        if (hwid.Length > 0) account.Hwids.Add(hwid);
        return SignedIn(account, "Аккаунт создан. Добро пожаловать в Vortex!");
    }

    private JsonObject SignIn(JsonObject d)
    {
        var account = Find(Str(d, "login"));
        string hwid = Str(d, "hwid"), code = Str(d, "twoFactorCode").Trim();
        if (account == null || account.Password != Str(d, "password")) return Fail("Неверный логин или пароль.");
        if (account.Banned) return Fail(BanMessage(account));
        if (hwid.Length > 0 && account.Hwids.Count > 0 && !account.Hwids.Contains(hwid))
        {
            if (code.Length == 0)
            {
                SendCode(account, "2fa", "код входа с нового устройства");
                return new JsonObject { ["status"] = "2fa_required", ["message"] = "Вход с нового устройства. Введите код из Telegram." };
            }

            if (!TakeCode(account, "2fa", code)) return Fail("Неверный или устаревший код подтверждения.");
        }

        if (hwid.Length > 0) account.Hwids.Add(hwid);
        return SignedIn(account, "Вход выполнен.");
    }

    private JsonObject Refresh(JsonObject d)
    {
        if (!_refreshTokens.Remove(Str(d, "refreshToken"), out var account)) return Fail("Сессия истекла. Войдите заново.");
        return account.Banned ? Fail(BanMessage(account)) : SignedIn(account, "Сессия обновлена.");
    }

    private JsonObject ResetRequest(JsonObject d)
    {
        var account = Find(Str(d, "login"));
        if (account == null) return Fail("Аккаунт не найден.");
        SendCode(account, "reset", "код сброса пароля");
        return Ok("Код отправлен в Telegram.");
    }

    private JsonObject ResetConfirm(JsonObject d)
    {
        var account = Find(Str(d, "login"));
        string password = Str(d, "newPassword");
        if (account == null) return Fail("Аккаунт не найден.");
        if (password.Length < 6) return Fail("Новый пароль должен быть не короче 6 символов.");
        if (!TakeCode(account, "reset", Str(d, "code"))) return Fail("Неверный или устаревший код.");
        account.Password = password;
        DropSessions(account);
        return Ok("Пароль успешно изменён! Войдите с новым паролем.");
    }

    private JsonObject ChangePassword(JsonObject d, Account a)
    {
        string password = Str(d, "newPassword");
        if (a.Password != Str(d, "oldPassword")) return Fail("Текущий пароль указан неверно.");
        if (password.Length < 6) return Fail("Новый пароль должен быть не короче 6 символов.");
        if (password == a.Password) return Fail("Новый пароль совпадает с текущим.");
        a.Password = password;
        return Ok("Пароль успешно изменён!");
    }

    private JsonObject LogoutAll(JsonObject d, Account a)
    {
        DropSessions(a);
        return Ok("Все сессии завершены. Войдите заново.");
    }

    private JsonObject Profile(Account a) => new()
    {
        ["profile_exists"] = true, ["username"] = a.Login, ["nick"] = a.Nick, ["role"] = a.Role,
        ["permissions"] = Arr(Permissions(a.Role).Select(p => (JsonNode?)p)),
        ["registered_at"] = a.RegisteredAt, ["last_seen"] = a.LastSeen, ["experience"] = a.Experience,
        ["game_money"] = a.Money["game_money"], ["cry_money"] = a.Money["cry_money"], ["crown_money"] = a.Money["crown_money"],
        ["item_count"] = a.Items.Count, ["telegram_linked"] = a.TelegramLinked, ["discord_linked"] = a.DiscordLinked,
        ["telegram_username"] = a.TelegramUsername, ["discord_username"] = a.DiscordUsername,
        ["items"] = Arr(a.Items.Select(i => (JsonNode?)new JsonObject
        {
            ["id"] = i.Id, ["equipped"] = i.Equipped, ["permanent"] = i.ExpiresAt == 0, ["quantity"] = i.Quantity,
            ["seconds_left"] = i.ExpiresAt == 0 ? 0 : Math.Max(0, i.ExpiresAt - Now), ["weapon_kills"] = 0,
            ["name"] = i.Name, ["display_name"] = ItemNames.GetValueOrDefault(i.Name, i.Name),
        })),
        ["statistics"] = new JsonObject
        {
            ["pvp_kills"] = a.Kills, ["pvp_deaths"] = a.Deaths, ["pvp_wins"] = a.Wins, ["pvp_losses"] = a.Losses,
            ["pve_kills"] = a.PveKills, ["playtime_seconds"] = a.PlaytimeSeconds,
        },
        ["community"] = new JsonObject
        {
            ["players_total"] = _accounts.Count, ["active_24h"] = _accounts.Count(x => x.LastSeen > DateTime.UtcNow.AddDays(-1)),
            ["active_record"] = _onlineRecord, ["clans_total"] = 0,
        },
    };

    private void AddMatch(Account owner, string id, string map, string mode, int playerTeam, int winner, int seconds, (int One, int Two) score, int hoursAgo)
    {
        var players = new JsonArray();
        for (int i = 0; i < 10; i++)
        {
            bool self = i == 0;
            players.Add(new JsonObject
            {
                ["nickname"] = self ? owner.Nick : $"Боец{i}", ["clan_name"] = "", ["team_id"] = self ? playerTeam : 1 + i % 2,
                ["class_id"] = i % 4, ["score"] = 3_000 - i * 170, ["kills"] = 20 - i, ["deaths"] = 5 + i,
            });
        }

        _matches.Add((owner.Id, new JsonObject
        {
            ["match_id"] = id, ["map_name"] = map, ["map_image"] = "", ["mode_name"] = mode,
            ["result"] = winner == playerTeam ? "Победа" : "Поражение", ["winning_team_id"] = winner, ["player_team_id"] = playerTeam,
            ["duration_seconds"] = seconds, ["ended_at"] = DateTime.UtcNow.AddHours(hoursAgo),
            ["team_scores"] = new JsonObject { ["1"] = score.One, ["2"] = score.Two }, ["players"] = players,
        }));
    }

    private JsonObject MatchHistory(JsonObject d, Account a)
    {
        int limit = (int)Math.Clamp(Long(d, "limit"), 1, 50);
        var matches = _matches.Where(m => m.Owner == a.Id).Select(m => m.Match)
            .OrderByDescending(m => m["ended_at"]!.GetValue<DateTime>()).Take(limit);
        return Ok("", new JsonObject { ["matches"] = Arr(matches.Select(m => m.DeepClone())) });
    }

    private JsonObject MatchDetails(JsonObject d, Account a)
    {
        var match = _matches.FirstOrDefault(m => m.Owner == a.Id && Str(m.Match, "match_id") == Str(d, "matchId")).Match;
        return match == null ? Fail("Матч не найден.") : Ok("", new JsonObject { ["match"] = match.DeepClone() });
    }

    private JsonObject StartGameInfo(JsonObject d, Account a)
    {
        var answer = Ok("Данные для входа в игру готовы.");
        answer["start_info"] = $"-onlineserver {_host} -onlineport {StubServer.GamePort} -uid {a.Id} -login {a.Login} -sessionkey {NewToken()}";
        return answer;
    }

    private (string Currency, long Price, long Origin, int Discount) Sale(Offer o)
    {
        if (o.RubPrice > 0) return ("rub", o.RubPrice, o.RubPrice, 0);
        long origin = o.OverridePrice > 0 ? o.OverridePrice : o.BasePrice;
        int discount = o.OverrideDiscount > 0 ? o.OverrideDiscount : _globalDiscount;
        return (o.Currency, origin * (100 - discount) / 100, origin, discount);
    }

    private JsonObject OfferJson(Offer o)
    {
        var sale = Sale(o);
        return new JsonObject
        {
            ["offer_id"] = o.Id, ["name"] = o.Name, ["display_name"] = ItemNames.GetValueOrDefault(o.Name, o.Name),
            ["currency"] = sale.Currency, ["price"] = sale.Price, ["price_origin"] = sale.Origin, ["discount"] = sale.Discount,
            ["expiration"] = o.Days > 0 ? $"{o.Days} day" : "", ["rank"] = 0, ["quantity"] = o.Quantity,
            ["hidden"] = o.Hidden, ["featured"] = o.Featured, ["base_price"] = o.BasePrice,
            ["override_price"] = o.OverridePrice, ["override_discount"] = o.OverrideDiscount, ["rub_price"] = o.RubPrice,
        };
    }

    private JsonObject ShopSettings() =>
        new() { ["enabled"] = _shopEnabled, ["global_discount"] = _globalDiscount, ["disabled_message"] = _shopDisabledMessage };

    private JsonObject ShopCatalog(JsonObject d, Account a)
    {
        string currency = Str(d, "currency");
        var offers = _shopEnabled
            ? _offers.Where(o => !o.Hidden && (currency.Length == 0 || Sale(o).Currency == currency) && Matches(Str(d, "query"), o.Name, ItemNames.GetValueOrDefault(o.Name, o.Name))).ToList()
            : [];
        return Ok(_shopEnabled ? "" : _shopDisabledMessage, new JsonObject
        {
            ["currency"] = currency, ["balance"] = a.Money.GetValueOrDefault(currency.Length == 0 ? "game_money" : currency),
            ["total"] = offers.Count, ["settings"] = ShopSettings(), ["offers"] = Arr(offers.Select(OfferJson)),
        });
    }

    private JsonObject ShopBuy(JsonObject d, Account a)
    {
        if (!_shopEnabled) return Fail(_shopDisabledMessage.Length > 0 ? _shopDisabledMessage : "Магазин временно закрыт.");
        var offer = _offers.FirstOrDefault(o => o.Id == Long(d, "offerId") && !o.Hidden);
        if (offer == null) return Fail("Товар не найден.");
        var sale = Sale(offer);
        if (a.Money[sale.Currency] < sale.Price) return Fail("Недостаточно средств для покупки.");

        a.Money[sale.Currency] -= sale.Price;
        if (sale.Currency == "rub") AddTransaction(a, -sale.Price, "Покупка: " + ItemNames.GetValueOrDefault(offer.Name, offer.Name));
        GiveItem(a, offer.Name, offer.Days * 86_400L, offer.Quantity);
        return Ok("Покупка выполнена! Предмет доставлен в игру.", new JsonObject { ["currency"] = sale.Currency, ["balance"] = a.Money[sale.Currency] });
    }

    private JsonObject ShopExchange(JsonObject d, Account a)
    {
        string currency = Str(d, "currency");
        long rub = Long(d, "amount");
        if (currency is not ("game_money" or "cry_money" or "crown_money")) return Fail("Эту валюту нельзя получить обменом.");
        if (rub <= 0) return Fail("Укажите сумму обмена.");
        if (a.Money["rub"] < rub) return Fail("Недостаточно рублей на балансе.");
        a.Money["rub"] -= rub;
        a.Money[currency] += rub * PayLong("rate_" + currency);
        AddTransaction(a, -rub, "Обмен на игровую валюту");
        return Ok("Обмен валюты выполнен!", new JsonObject { ["rub_balance"] = a.Money["rub"] });
    }

    private JsonObject PaymentCreate(JsonObject d, Account a)
    {
        long amount = Long(d, "amount"), min = PayLong("min_amount"), max = PayLong("max_amount");
        if (!PayBool("yookassa_enabled")) return Fail("Пополнение временно недоступно.");
        if (amount < min || amount > max) return Fail($"Сумма пополнения: от {min} до {max} ₽.");
        if (PayBool("send_receipt") && !Str(d, "email").Contains('@')) return Fail("Укажите e-mail для чека.");
        var payment = new Payment(Guid.NewGuid().ToString("N"), a, amount);
        _payments[payment.Id] = payment;
        Console.WriteLine($"[Оплата] {a.Login}: платёж {payment.Id} на {amount} ₽ ожидает оплаты");
        return Ok("Платёж создан. Оплатите его на открывшейся странице.", new JsonObject
        {
            ["payment_id"] = payment.Id, ["confirmation_url"] = _httpBase + "pay/" + payment.Id,
        });
    }

    private JsonObject PaymentCheck(JsonObject d, Account a)
    {
        if (!_payments.TryGetValue(Str(d, "paymentId"), out var payment) || payment.Account != a) return Fail("Платёж не найден.");
        if (payment.Paid && !payment.Credited)
        {
            payment.Credited = true;
            a.Money["rub"] += payment.Amount;
            AddTransaction(a, payment.Amount, "Пополнение баланса");
        }

        return Ok(payment.Paid ? "Платёж завершён." : "Платёж ожидает оплаты.", new JsonObject { ["status"] = payment.Paid ? "succeeded" : "pending" });
    }

    private JsonObject PinActivate(JsonObject d, Account a)
    {
        if (!_pins.TryGetValue(Str(d, "pincode").Trim(), out var pin)) return Fail("Пин-код не найден.");
        if (pin.ActivatedBy.Contains(a.Id)) return Fail("Вы уже активировали этот пин-код.");
        if (pin.CurrentActivations >= pin.MaxActivations) return Fail("Пин-код уже использован.");

        pin.CurrentActivations++;
        pin.ActivatedBy.Add(a.Id);
        foreach (var (currency, amount) in pin.Currencies) a.Money[currency] += amount;
        foreach (var item in pin.Items) GiveItem(a, item.Name, item.Days * 86_400L, item.Count);
        if (pin.Currencies.GetValueOrDefault("rub") > 0) AddTransaction(a, pin.Currencies["rub"], "Пин-код " + pin.Code);
        return Ok("Пин-код успешно активирован!", new JsonObject { ["rub_balance"] = a.Money["rub"] });
    }

    private JsonObject Referrals(JsonObject d, Account a)
    {
        var friends = _accounts.Where(x => x.ReferredBy == a.Id).ToList();
        return Ok("", new JsonObject
        {
            ["referral_count"] = friends.Count, ["referral_code"] = a.ReferralCode, ["referral_link"] = _httpBase + "?ref=" + a.ReferralCode,
            ["referrals"] = Arr(friends.Select(f => (JsonNode?)new JsonObject { ["login"] = f.Login, ["date"] = f.RegisteredAt.ToString("dd.MM.yyyy") })),
            ["claimed_tiers"] = Arr(a.ClaimedTiers.Order().Select(t => (JsonNode?)t)),
            ["tiers"] = Arr(ReferralTiers.Select(t => (JsonNode?)new JsonObject
            {
                ["tier"] = t.Tier, ["target"] = t.Tier, ["title"] = t.Title, ["description"] = $"Пригласите друзей: {t.Tier}",
                ["status"] = a.ClaimedTiers.Contains(t.Tier) ? "claimed" : friends.Count >= t.Tier ? "available" : "locked",
                ["is_weapon"] = t.Item.Length > 0, ["weapon_name"] = t.Item.Length > 0 ? t.Title : null, ["progress"] = friends.Count,
            })),
        });
    }

    private JsonObject ClaimReferralTier(JsonObject d, Account a)
    {
        var tier = ReferralTiers.FirstOrDefault(t => t.Tier == Long(d, "tier"));
        int friends = _accounts.Count(x => x.ReferredBy == a.Id);
        if (tier.Tier == 0) return Fail("Такой награды нет.");
        if (a.ClaimedTiers.Contains(tier.Tier)) return Fail("Эта награда уже получена.");
        if (friends < tier.Tier) return Fail($"Пригласите ещё друзей: {tier.Tier - friends}.");
        a.ClaimedTiers.Add(tier.Tier);
        if (tier.Item.Length > 0) GiveItem(a, tier.Item, 0, 0);
        else a.Money[tier.Currency] += tier.Amount;
        return Ok($"Награда «{tier.Title}» зачислена!");
    }

    private JsonObject ServerStats()
    {
        int online = _accounts.Count(a => a.LastSeen > DateTime.UtcNow.AddMinutes(-5));
        _onlineRecord = Math.Max(_onlineRecord, online);
        return Ok("", new JsonObject
        {
            ["server_status"] = "online", ["region"] = "RU · MSK", ["server_name"] = "Vortex Alpha (стенд)",
            ["online_count"] = online, ["game_online"] = 0, ["launcher_online"] = online, ["record_count"] = _onlineRecord,
        });
    }

    private JsonObject SupportSend(JsonObject d, Account a)
    {
        string text = Str(d, "message").Trim(), image = Str(d, "imageBase64"), imageUrl = "";
        if (text.Length == 0 && image.Length == 0) return Fail("Введите сообщение.");
        if (text.Length > 2_000) return Fail("Сообщение слишком длинное.");
        if (image.Length > 0)
        {
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(image);
            }
            catch (FormatException)
            {
                return Fail("Не удалось прочитать скриншот.");
            }

            string name = Guid.NewGuid().ToString("N") + ".png";
            Directory.CreateDirectory(Path.Combine(_httpRoot, "support"));
            File.WriteAllBytes(Path.Combine(_httpRoot, "support", name), bytes);
            imageUrl = _httpBase + "support/" + name;
        }

        a.Support.Add(new JsonObject { ["sender"] = "user", ["sender_name"] = a.Nick, ["text"] = text, ["image_url"] = imageUrl, ["created_at"] = DateTime.UtcNow });
        return Ok("Сообщение отправлено в поддержку.");
    }

    private JsonObject LinkStart(Account a, string provider)
    {
        bool telegram = provider == "telegram";
        SendCode(a, provider + "link", telegram ? "код привязки Telegram" : "код привязки Discord");
        return Ok("Код привязки создан.", new JsonObject
        {
            ["code"] = _lastCodes[a.Login], ["bot_username"] = telegram ? "VortexStandInBot" : "", ["deep_link"] = "", ["expires_in"] = 900,
        });
    }

    private static JsonObject Unlink(Account a, string provider)
    {
        bool telegram = provider == "telegram";
        if (!(telegram ? a.TelegramLinked : a.DiscordLinked)) return Fail(telegram ? "Telegram не привязан." : "Discord не привязан.");
        if (telegram) (a.TelegramLinked, a.TelegramUsername) = (false, "");
        else (a.DiscordLinked, a.DiscordUsername) = (false, "");
        return Ok(telegram ? "Telegram отвязан." : "Discord отвязан.");
    }

    private static JsonObject Daily(Account a)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        bool claimedToday = a.LastDaily == today, continuing = a.LastDaily == today.AddDays(-1);
        int done = claimedToday || continuing ? (a.DailyStreak - 1) % 7 + 1 : 0;
        if (done == 7 && !claimedToday) done = 0;
        return new JsonObject
        {
            ["streak"] = claimedToday || continuing ? a.DailyStreak : 0, ["next_day"] = done % 7 + 1,
            ["can_claim"] = !claimedToday, ["claimed_today"] = claimedToday,
            ["days"] = Arr(DailyRewards.Select(r => (JsonNode?)new JsonObject
            {
                ["day"] = r.Day, ["title"] = r.Title, ["desc"] = "Ежедневная награда", ["currency"] = r.Currency, ["amount"] = r.Amount,
                ["status"] = r.Day <= done ? "claimed" : r.Day == done + 1 && !claimedToday ? "available" : "locked",
            })),
        };
    }

    private static JsonObject ClaimDaily(JsonObject d, Account a)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (a.LastDaily == today) return Fail("Награда за сегодня уже получена. Возвращайтесь завтра!");
        int day = Daily(a)["next_day"]!.GetValue<int>();
        var reward = DailyRewards[day - 1];
        a.DailyStreak = a.LastDaily == today.AddDays(-1) ? a.DailyStreak + 1 : 1;
        a.LastDaily = today;
        a.Money[reward.Currency] += reward.Amount;
        return Ok($"Награда дня {day} получена: {reward.Title}.", Daily(a));
    }

    private JsonObject Leaderboard(JsonObject d)
    {
        int limit = (int)Math.Clamp(Long(d, "limit"), 1, 100);
        var leaders = _accounts.OrderByDescending(a => a.Experience).ThenBy(a => a.Id).Take(limit).Select((a, i) => (JsonNode?)new JsonObject
        {
            ["position"] = i + 1, ["profile_id"] = a.Id, ["experience"] = a.Experience, ["pvp_kills"] = a.Kills, ["pvp_deaths"] = a.Deaths,
            ["pvp_wins"] = a.Wins, ["pve_kills"] = a.PveKills, ["kd"] = Math.Round(a.Kills / (double)Math.Max(1, a.Deaths), 2),
            ["playtime_hours"] = a.PlaytimeSeconds / 3600, ["nick"] = a.Nick, ["clan_name"] = "",
        });
        return Ok("", new JsonObject { ["leaders"] = Arr(leaders) });
    }

    private static JsonObject Wheel(Account a, (int Id, string Title, string Rarity, string Type, long Amount, int Weight)? won)
    {
        long waitMs = Math.Max(0, (long)(a.NextFreeSpin - DateTime.UtcNow).TotalMilliseconds);
        JsonObject Prize((int Id, string Title, string Rarity, string Type, long Amount, int Weight) p) =>
            new() { ["id"] = p.Id, ["title"] = p.Title, ["rarity"] = p.Rarity, ["type"] = p.Type };
        return new JsonObject
        {
            ["can_free_spin"] = waitMs == 0, ["next_free_ms"] = waitMs, ["next_free_seconds"] = waitMs / 1000,
            ["spin_cost_crowns"] = SpinCostCrowns, ["spin_cost_rub"] = SpinCostRub,
            ["rub_balance"] = a.Money["rub"], ["crown_money"] = a.Money["crown_money"],
            ["prizes"] = Arr(WheelPrizes.Select(p => (JsonNode?)Prize(p))), ["won_prize"] = won is { } w ? Prize(w) : null,
        };
    }

    private static JsonObject Spin(JsonObject d, Account a)
    {
        switch (Str(d, "mode"))
        {
            case "free":
                if (a.NextFreeSpin > DateTime.UtcNow) return Fail($"Бесплатное вращение будет доступно через {a.NextFreeSpin - DateTime.UtcNow:hh\\:mm\\:ss}.");
                a.NextFreeSpin = DateTime.UtcNow.AddHours(24);
                break;
            case "crowns":
                if (a.Money["crown_money"] < SpinCostCrowns) return Fail("Недостаточно корон для вращения.");
                a.Money["crown_money"] -= SpinCostCrowns;
                break;
            case "rub":
                if (a.Money["rub"] < SpinCostRub) return Fail("Недостаточно рублей для вращения.");
                a.Money["rub"] -= SpinCostRub;
                AddTransaction(a, -SpinCostRub, "Колесо удачи");
                break;
            default:
                return Fail("Неизвестный режим вращения.");
        }

        int roll = Random.Shared.Next(WheelPrizes.Sum(p => p.Weight));
        var prize = WheelPrizes.First(p => (roll -= p.Weight) < 0);
        if (prize.Type == "item") GiveItem(a, "smg03_gold01", 0, 0);
        else a.Money[prize.Type] += prize.Amount;
        return Ok($"Выпало: {prize.Title}!", Wheel(a, prize));
    }

    private static JsonObject GuardReport(JsonObject d, Account a)
    {
        Console.WriteLine($"[Защита] {a.Login}: {Str(d, "violationType")} — {Str(d, "details")}");
        return Ok("Нарушение зафиксировано.");
    }

    private static JsonObject GuardScreenshot(JsonObject d, Account a)
    {
        Console.WriteLine($"[Защита] {a.Login}: скриншот ({Str(d, "reason")}), {Str(d, "screenshotBase64").Length} символов base64");
        return Ok("Скриншот получен.");
    }

    private static JsonObject CrashReport(JsonObject d)
    {
        Console.WriteLine($"[Сбой] {Str(d, "source")} {Str(d, "version")}: {Str(d, "exceptionType")}: {Str(d, "message")}");
        return Ok("Отчёт о сбое принят.");
    }
}
