using System.Text.Json.Nodes;

namespace VortexServer;

// Admin API types: players, money, ban, role, items, sessions, audit, shop, pin codes, payments, Telegram.
public sealed partial class GameState
{
    private JsonObject SearchPlayers(JsonObject d, Account admin)
    {
        string query = Str(d, "query");
        var players = _accounts.Where(a => Matches(query, a.Login, a.Nick) || a.Id.ToString() == query.Trim()).Take(50).Select(a => (JsonNode?)new JsonObject
        {
            ["account_id"] = a.Id, ["login"] = a.Login, ["role"] = a.Role, ["ban_until"] = a.Banned ? a.BanUntil : 0, ["ban_reason"] = a.BanReason,
            ["hwid"] = a.Hwids.LastOrDefault() ?? "", ["ip_address"] = "127.0.0.1", ["profile_exists"] = true, ["nick"] = a.Nick,
            ["experience"] = a.Experience, ["game_money"] = a.Money["game_money"], ["cry_money"] = a.Money["cry_money"],
            ["crown_money"] = a.Money["crown_money"], ["item_count"] = a.Items.Count, ["items"] = Arr(a.Items.Select(i => (JsonNode?)i.Name)),
        }).ToList();
        return Ok($"Найдено: {players.Count}", new JsonObject { ["players"] = Arr(players) });
    }

    private JsonObject UpdateCurrency(JsonObject d, Account admin)
    {
        var target = FindById(d);
        string currency = Str(d, "currency"), mode = Str(d, "mode");
        long amount = Long(d, "amount");
        if (target == null) return Fail("Игрок не найден.");
        if (!Currencies.Contains(currency)) return Fail("Неизвестная валюта.");
        if (mode is not ("add" or "set")) return Fail("Неизвестный режим: нужен add или set.");
        long result = mode == "set" ? amount : target.Money[currency] + amount;
        if (result < 0) return Fail("Баланс не может стать отрицательным.");

        if (currency == "rub") AddTransaction(target, result - target.Money[currency], "Изменено администрацией");
        target.Money[currency] = result;
        Audit(admin, "update_currency", target.Id, $"{mode} {amount} {currency}");
        return Command("Валюта обновлена.");
    }

    private JsonObject SetBan(JsonObject d, Account admin)
    {
        var target = FindById(d);
        long seconds = Long(d, "seconds");
        if (target == null) return Fail("Игрок не найден.");
        if (seconds < -1) return Fail("Некорректный срок блокировки.");

        target.BanUntil = seconds switch { -1 => DateTimeOffset.MaxValue.ToUnixTimeSeconds(), 0 => 0, _ => Now + seconds };
        target.BanReason = seconds == 0 ? "" : Str(d, "reason").Trim();
        if (seconds != 0) DropSessions(target);
        Audit(admin, seconds == 0 ? "unban" : "ban", target.Id, $"{seconds} с. {target.BanReason}");
        return Command(seconds == 0 ? "Блокировка снята." : "Игрок заблокирован.");
    }

    private JsonObject SetRole(JsonObject d, Account admin)
    {
        var target = FindById(d);
        string role = Str(d, "role").Trim().ToLowerInvariant();
        if (target == null) return Fail("Игрок не найден.");
        if (role is not ("user" or "moderator" or "admin" or "owner")) return Fail("Неизвестная роль.");

        target.Role = role;
        Audit(admin, "set_role", target.Id, role);
        return Command("Роль изменена.");
    }

    private JsonObject GiveItemCommand(JsonObject d, Account admin)
    {
        var target = FindById(d);
        string name = Str(d, "name").Trim();
        long seconds = Long(d, "expirationTime"), quantity = Long(d, "quantity");
        if (target == null) return Fail("Игрок не найден.");
        if (seconds < 0 || quantity < 0) return Fail("Срок и количество не могут быть отрицательными.");
        if (name.Length == 0)
        {
            // An empty name extends every item that has a term.
            if (seconds == 0) return Fail("Укажите срок продления.");
            foreach (var item in target.Items.Where(i => i.ExpiresAt != 0)) item.ExpiresAt = Math.Max(Now, item.ExpiresAt) + seconds;
        }
        else
        {
            if (!ItemNames.ContainsKey(name)) return Fail("Такого предмета нет в каталоге.");
            GiveItem(target, name, seconds, quantity);
        }

        Audit(admin, "give_item", target.Id, $"{name} {seconds} с. ×{quantity}");
        return Command(name.Length == 0 ? "Доступ продлён всему инвентарю." : "Предмет выдан.");
    }

    private JsonObject RemoveItemCommand(JsonObject d, Account admin)
    {
        var target = FindById(d);
        string name = Str(d, "name").Trim();
        if (target == null) return Fail("Игрок не найден.");
        if (target.Items.RemoveAll(i => i.Name == name) == 0) return Fail("У игрока нет такого предмета.");
        Audit(admin, "remove_item", target.Id, name);
        return Command("Предмет удалён.");
    }

    private JsonObject ResetSession(JsonObject d, Account admin)
    {
        var target = FindById(d);
        if (target == null) return Fail("Игрок не найден.");
        DropSessions(target);
        Audit(admin, "reset_session", target.Id, "");
        return Command("Сессия сброшена.");
    }

    private JsonObject CommandStatus(JsonObject d, Account admin)
    {
        if (!_commands.Contains(Str(d, "commandId"))) return Fail("Команда не найдена.");
        var answer = Ok("Команда применена к офлайн-профилю.");
        answer["command_status"] = "completed_offline";
        return answer;
    }

    private JsonObject AdminShopGet(JsonObject d, Account admin)
    {
        bool onlyChanged = Bool(d, "onlyChanged");
        var offers = _offers.Where(o => Matches(Str(d, "query"), o.Name, ItemNames.GetValueOrDefault(o.Name, o.Name))
            && (!onlyChanged || o.OverridePrice > 0 || o.OverrideDiscount > 0 || o.RubPrice > 0 || o.Hidden || o.Featured)).ToList();
        return Ok("", new JsonObject
        {
            ["currency"] = "", ["balance"] = 0, ["total"] = offers.Count, ["settings"] = ShopSettings(), ["offers"] = Arr(offers.Select(OfferJson)),
        });
    }

    private JsonObject AdminShopSaveSettings(JsonObject d, Account admin)
    {
        long discount = Long(d, "globalDiscount");
        if (discount is < 0 or > 90) return Fail("Общая скидка: от 0 до 90%.");
        (_shopEnabled, _shopDisabledMessage, _globalDiscount) = (Bool(d, "enabled"), Str(d, "disabledMessage").Trim(), (int)discount);
        Audit(admin, "shop_settings", 0, $"{_shopEnabled} {_globalDiscount}%");
        return Ok("Настройки магазина сохранены.");
    }

    private JsonObject AdminShopSaveOffer(JsonObject d, Account admin)
    {
        var offer = _offers.FirstOrDefault(o => o.Id == Long(d, "offerId"));
        long price = Long(d, "price"), discount = Long(d, "discount"), rubPrice = Long(d, "rubPrice");
        if (offer == null) return Fail("Товар не найден.");
        if (price < 0 || rubPrice < 0) return Fail("Цена не может быть отрицательной.");
        if (discount is < 0 or > 90) return Fail("Скидка: от 0 до 90%.");
        (offer.OverridePrice, offer.OverrideDiscount, offer.RubPrice, offer.Hidden, offer.Featured) = (price, (int)discount, rubPrice, Bool(d, "hidden"), Bool(d, "featured"));
        Audit(admin, "shop_offer", offer.Id, $"{price} -{discount}% {rubPrice} ₽");
        return Ok("Товар сохранён.");
    }

    private JsonObject AdminShopResetOffer(JsonObject d, Account admin)
    {
        var offer = _offers.FirstOrDefault(o => o.Id == Long(d, "offerId"));
        if (offer == null) return Fail("Товар не найден.");
        (offer.OverridePrice, offer.OverrideDiscount, offer.RubPrice, offer.Hidden, offer.Featured) = (0, 0, 0, false, false);
        Audit(admin, "shop_offer_reset", offer.Id, "");
        return Ok("Товар сброшен к базовой цене.");
    }

    private static JsonNode? PinJson(Pin p) => new JsonObject
    {
        ["code"] = p.Code, ["max_activations"] = p.MaxActivations, ["current_activations"] = p.CurrentActivations, ["note"] = p.Note,
        ["expires_at"] = null, ["created_at"] = p.CreatedAt, ["created_by"] = p.CreatedBy,
        ["currencies"] = new JsonObject(p.Currencies.Select(c => KeyValuePair.Create(c.Key, (JsonNode?)c.Value))),
        ["items"] = Arr(p.Items.Select(i => (JsonNode?)(i.Days > 0 ? $"{i.Name} ({i.Days} дн.)" : i.Name))),
        ["raw_items"] = Arr(p.Items.Select(i => (JsonNode?)new JsonObject { ["name"] = i.Name, ["days"] = i.Days, ["count"] = i.Count })),
    };

    private JsonObject SavePin(JsonObject d, Account admin, bool update)
    {
        string code = Str(d, "code").Trim().ToUpperInvariant();
        if (!update && code.Length == 0) code = "VX-" + Convert.ToHexString(Guid.NewGuid().ToByteArray()[..4]);
        if (update != _pins.ContainsKey(code)) return Fail(update ? "Пин-код не найден." : "Такой пин-код уже есть.");

        var currencies = new Dictionary<string, long>();
        var rewards = d["currencies"] as JsonObject ?? [];
        foreach (string currency in Currencies)
        {
            long amount = Long(rewards, currency);
            if (amount < 0) return Fail("Награды не могут быть отрицательными.");
            if (amount > 0) currencies[currency] = amount;
        }

        var items = (d["items"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(i => (Name: Str(i, "name").Trim(), Days: (int)Long(i, "days"), Count: (int)Long(i, "count"))).ToList();
        if (items.Any(i => !ItemNames.ContainsKey(i.Name) || i.Days < 0 || i.Count < 0)) return Fail("Неизвестный предмет или неверный срок в наградах.");
        if (currencies.Count == 0 && items.Count == 0) return Fail("Добавьте хотя бы одну награду.");
        long max = Math.Max(1, Long(d, "maxActivations"));

        var pin = update ? _pins[code] : _pins[code] = new Pin { Code = code, CreatedBy = admin.Login };
        (pin.MaxActivations, pin.Currencies, pin.Items) = ((int)max, currencies, items);
        Audit(admin, update ? "pin_update" : "pin_create", 0, code);
        return Ok(update ? $"Пин-код {code} обновлён." : $"Пин-код {code} создан.");
    }

    private JsonObject DeletePin(JsonObject d, Account admin)
    {
        string code = Str(d, "code").Trim();
        if (!_pins.Remove(code)) return Fail("Пин-код не найден.");
        Audit(admin, "pin_delete", 0, code);
        return Ok($"Пин-код {code} удалён.");
    }

    private JsonObject PaymentsGet(JsonObject d, Account admin)
    {
        var settings = _paySettings.DeepClone().AsObject();
        settings["has_secret"] = _paySecret.Length > 0;
        return Ok("", new JsonObject { ["settings"] = settings });
    }

    private JsonObject PaymentsSave(JsonObject d, Account admin)
    {
        var saved = _paySettings.DeepClone().AsObject();
        foreach (var (field, setting) in new[]
        {
            ("yookassaEnabled", "yookassa_enabled"), ("shopId", "shop_id"), ("returnUrl", "return_url"), ("description", "description"),
            ("minAmount", "min_amount"), ("maxAmount", "max_amount"), ("sendReceipt", "send_receipt"), ("defaultVatCode", "vat_code"),
            ("rateGameMoney", "rate_game_money"), ("rateCryMoney", "rate_cry_money"), ("rateCrownMoney", "rate_crown_money"),
            ("supportVk", "support_vk"), ("supportTelegram", "support_telegram"), ("supportDiscord", "support_discord"),
        })
        {
            if (d[field] is { } value) saved[setting] = value.DeepClone();
        }

        string secret = Str(d, "secretKey").Trim();
        long min = Long(saved, "min_amount"), max = Long(saved, "max_amount");
        if (min < 1 || max < min) return Fail("Неверные пределы суммы пополнения.");
        if (Bool(saved, "yookassa_enabled") && Str(saved, "shop_id").Length == 0) return Fail("Для ЮKassa нужен shopId.");

        _paySettings = saved;
        if (secret.Length > 0) _paySecret = secret;
        Audit(admin, "payment_settings", 0, Str(saved, "yookassa_enabled"));
        return Ok("Настройки платежей сохранены.");
    }

    private JsonObject TelegramSettingsSave(JsonObject d, Account admin)
    {
        if (Str(d, "botToken").Trim() is { Length: > 0 } botToken) _tgBotToken = botToken;
        _tgAdminChat = Str(d, "adminChatId").Trim();
        Audit(admin, "telegram_settings", 0, _tgAdminChat);
        return Ok("Настройки Telegram сохранены.");
    }
}
